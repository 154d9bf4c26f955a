// Stand-in for the BoneLib library mod: the player's rig, head and hands, the game's hook events,
// and notifications (printed).
using System;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager { get; set; }
        public static Transform Head => RigManager != null ? RigManager.physicsRig.m_head : null;
        public static Hand LeftHand => RigManager != null ? RigManager.physicsRig.leftHand : null;
        public static Hand RightHand => RigManager != null ? RigManager.physicsRig.rightHand : null;

        /// <summary>The component on what the hand holds, or null.</summary>
        public static T GetComponentInHand<T>(Hand hand) where T : Component
            => hand != null && hand.Held != null ? hand.Held.GetComponentInParent<T>() : null;
    }

    public struct LevelInfo
    {
        public string barcode;
        public string title;
    }

    public static class Hooking
    {
        public static event Action OnWarehouseReady;
        public static event Action<LevelInfo> OnLevelLoaded;
        public static event Action OnLevelUnloaded;
        public static event Action<GameObject, Hand> OnGrabObject;

        /// <summary>Host side: the game's events.</summary>
        public static void FireWarehouseReady() => OnWarehouseReady?.Invoke();
        public static void FireLevelLoaded(LevelInfo info) => OnLevelLoaded?.Invoke(info);
        public static void FireLevelUnloaded() => OnLevelUnloaded?.Invoke();
        public static void FireGrabObject(GameObject go, Hand hand) => OnGrabObject?.Invoke(go, hand);
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType { Information, Warning, Error, Success }

    public class Notification
    {
        public string Title, Message;
        public NotificationType Type;
        public float PopupLength;
        public bool ShowTitleOnPopup;
    }

    public static class Notifier
    {
        /// <summary>
        /// Prints one line through StandIn.World.Print instead of showing BoneLib's in-game popup;
        /// PopupLength and ShowTitleOnPopup are not read, and the title is always printed.
        /// </summary>
        public static void Send(Notification n) => StandIn.World.Print($"[Notify {n.Type}] {n.Title}: {n.Message}");
    }
}
