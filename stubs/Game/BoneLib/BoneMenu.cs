// Stand-in for BoneLib's in-game menu (BoneMenu): pages of elements, dialogs and the current
// page. The host shows and presses them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        public string ElementName { get; set; }
        public Color ElementColor { get; set; }
        public abstract string Kind { get; }
        public virtual string ValueText => "";
    }

    public class FunctionElement : Element
    {
        internal Action Callback;
        public override string Kind => "function";
        public void Press() => Callback?.Invoke();
    }

    public class PageLinkElement : Element
    {
        public Page Page;
        public override string Kind => "page";
    }

    public class BoolElement : Element
    {
        public bool Value;
        internal Action<bool> Callback;
        public override string Kind => "bool";
        public override string ValueText => Value ? "on" : "off";
        public void Set(bool v) { Value = v; Callback?.Invoke(v); }
    }

    public class EnumElement : Element
    {
        public Enum Value;
        internal Action<Enum> Callback;
        public override string Kind => "enum";
        public override string ValueText => Value + " (" + string.Join("/", Enum.GetNames(Value.GetType())) + ")";
        public void Set(string name) { Value = (Enum)Enum.Parse(Value.GetType(), name, true); Callback?.Invoke(Value); }
    }

    public class FloatElement : Element
    {
        public float Value, Increment, Min, Max;
        internal Action<float> Callback;
        public override string Kind => "float";
        public override string ValueText => FormattableString.Invariant($"{Value:0.###} ({Min:0.###}..{Max:0.###} by {Increment:0.###})");
        public void Set(float v) { Value = Mathf.Clamp(v, Min, Max); Callback?.Invoke(Value); }
    }

    public class IntElement : Element
    {
        public int Value, Increment, Min, Max;
        internal Action<int> Callback;
        public override string Kind => "int";
        public override string ValueText => $"{Value} ({Min}..{Max} by {Increment})";
        public void Set(int v) { Value = Mathf.Clamp(v, Min, Max); Callback?.Invoke(Value); }
    }

    public class Page
    {
        public static Page Root { get; } = new Page("Root", Color.white, 0, null);
        public string Name { get; }
        public Color Color { get; }
        public int MaxElements { get; }
        public Page Parent { get; }
        public readonly List<Element> Elements = new();

        Page(string name, Color color, int max, Page parent) { Name = name; Color = color; MaxElements = max; Parent = parent; }

        public Page CreatePage(string name, Color color, int maxElements = 0, bool autoSave = true)
        {
            var p = new Page(name, color, maxElements, this);
            Elements.Add(new PageLinkElement { ElementName = name, ElementColor = color, Page = p });
            return p;
        }

        public bool TryGetChildPage(string name, out Page page)
        {
            page = Elements.OfType<PageLinkElement>().FirstOrDefault(e => e.Page.Name == name)?.Page;
            return page != null;
        }

        T Add<T>(T e) where T : Element { Elements.Add(e); return e; }

        public FunctionElement CreateFunction(string name, Color color, Action callback)
            => Add(new FunctionElement { ElementName = name, ElementColor = color, Callback = callback });
        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback)
            => Add(new BoolElement { ElementName = name, ElementColor = color, Value = value, Callback = callback });
        public EnumElement CreateEnum(string name, Color color, Enum value, Action<Enum> callback)
            => Add(new EnumElement { ElementName = name, ElementColor = color, Value = value, Callback = callback });
        public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
            => Add(new FloatElement { ElementName = name, ElementColor = color, Value = value, Increment = increment, Min = min, Max = max, Callback = callback });
        public IntElement CreateInt(string name, Color color, int value, int increment, int min, int max, Action<int> callback)
            => Add(new IntElement { ElementName = name, ElementColor = color, Value = value, Increment = increment, Min = min, Max = max, Callback = callback });

        public void RemoveAll() => Elements.Clear();
    }

    public class Dialog
    {
        public string Title, Message;
        public Action Confirm, Cancel;
    }

    public static class Menu
    {
        public static Page CurrentPage { get; internal set; } = Page.Root;
        /// <summary>The dialog waiting for an answer, if any.</summary>
        public static Dialog OpenDialog { get; private set; }

        /// <summary>
        /// Only records the page as CurrentPage; nothing is drawn, whereas BoneLib opens the page
        /// in its in-game menu.
        /// </summary>
        public static void OpenPage(Page page) => CurrentPage = page;

        public static void DisplayDialog(string title, string message, object icon, Action confirmAction, Action cancelAction = null)
        {
            // The icon argument is ignored and no popup is drawn: the dialog is printed and waits
            // until the host calls Answer, which runs Confirm or Cancel once and clears it.
            OpenDialog = new Dialog { Title = title, Message = message, Confirm = confirmAction, Cancel = cancelAction };
            StandIn.World.Print($"[Dialog] {title}: {message} (answer yes or no)");
        }

        /// <summary>Host side: answers the open dialog.</summary>
        public static void Answer(bool yes)
        {
            var d = OpenDialog;
            OpenDialog = null;
            if (d != null) (yes ? d.Confirm : d.Cancel)?.Invoke();
        }
    }
}
