// Stand-in for Il2CppInterop and the Il2CppSystem types the mod uses: every game object has a
// native Pointer (one per object), TryCast, GetIl2CppType().Name, the Il2Cpp arrays, and
// Il2CppSystem's Action, Predicate and List.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long _next = 0x10000;
        /// <summary>
        /// Each object gets a distinct value from a shared counter stepped by 16, which points at
        /// nothing; in Il2CppInterop this is the address of the native object.
        /// </summary>
        public IntPtr Pointer { get; private set; } = NewPointer();
        static IntPtr NewPointer() => new IntPtr(System.Threading.Interlocked.Add(ref _next, 16));
        /// <summary>A copy made by Instantiate is a new native object.</summary>
        protected void RenewPointer() => Pointer = NewPointer();
        /// <summary>
        /// A managed as-cast; Il2CppInterop checks the native class instead, giving null on a
        /// mismatch just as this does.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase where T : struct
    {
        readonly T[] _a;
        public Il2CppStructArray(long size) { _a = new T[size]; }
        public Il2CppStructArray(T[] items) { _a = items; }
        public T this[int i] { get => _a[i]; set => _a[i] = value; }
        public int Length => _a.Length;
        public T[] Items => _a;
    }

    public class Il2CppReferenceArray<T> : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase, IEnumerable<T> where T : class
    {
        readonly T[] _a;
        public Il2CppReferenceArray(long size) { _a = new T[size]; }
        public Il2CppReferenceArray(T[] items) { _a = items; }
        public T this[int i] { get => _a[i]; set => _a[i] = value; }
        public int Length => _a.Length;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_a).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _a.GetEnumerator();
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Type GetIl2CppType() => new Type(GetType().Name);
    }

    public class Type
    {
        public Type(string name) { Name = name; }
        public string Name { get; }
    }

    public class Action<T> : Object
    {
        readonly System.Action<T> _f;
        public Action(System.Action<T> f) { _f = f; }
        public void Invoke(T v) => _f(v);
        public static implicit operator Action<T>(System.Action<T> f) => f == null ? null : new Action<T>(f);
    }

    public class Predicate<T> : Object
    {
        readonly Func<T, bool> _f;
        public Predicate(Func<T, bool> f) { _f = f; }
        public bool Invoke(T v) => _f(v);
        public static explicit operator Predicate<T>(Func<T, bool> f) => new Predicate<T>(f);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object
    {
        readonly System.Collections.Generic.List<T> _l = new();
        public void Add(T v) => _l.Add(v);
        public int Count => _l.Count;
        public T this[int i] => _l[i];
        public int RemoveAll(Il2CppSystem.Predicate<T> match) => _l.RemoveAll(v => match.Invoke(v));
    }
}
