// Stand-in for the game's player body (the "Marrow" rig): RigManager with its controller rig,
// physics rig, art rig, health and damage receivers, hands and guns. Only the members the mod
// touches; the host moves the body each frame (see StandIn.Rigs).
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public enum Handedness { UNDEFINED, LEFT, RIGHT }

    public class RigManager : MonoBehaviour
    {
        public ControllerRig ControllerRig;
        public PhysicsRig physicsRig;
        public ArtRig artRig;
        public Health health;
        public RemapRig remapHeptaRig;
        public Il2CppSLZ.VRMK.Avatar avatar;
        public AvatarCrateReference _avatarCrate;
        public AvatarCrateReference AvatarCrate => _avatarCrate;
        public Action onAvatarSwapped;
        public Action<Barcode> onAvatarSwapped2;

        /// <summary>Puts the body on the new avatar: the avatar object under the rig, its eye height used.</summary>
        public void SwapAvatar(Il2CppSLZ.VRMK.Avatar newAvatar)
        {
            // Only destroys the previous avatar object, parents the new one under the rig and
            // activates it; the eye height is not read here but applied to the headset by
            // StandIn.Rigs.SetPlayerAvatar, and neither swap callback field is invoked.
            if (avatar != null && avatar != newAvatar) Destroy(avatar.gameObject);
            avatar = newAvatar;
            if (newAvatar == null) return;
            newAvatar.transform.SetParent(transform, false);
            newAvatar.gameObject.SetActive(true);
        }

        public void Teleport(Vector3 feetPosition, bool zeroVelocity)
        {
            transform.position = feetPosition;
            var rb = physicsRig.m_pelvis.GetComponent<Rigidbody>();
            if (zeroVelocity && rb != null) rb.velocity = Vector3.zero;
            StandIn.Rigs.PlaceBody(this);
        }
    }

    public class RemapRig : MonoBehaviour
    {
        public bool doubleJump = true;
        public float inWeight;
    }

    public class ControllerRig : MonoBehaviour
    {
        public RigManager manager;
        public BaseController leftController, rightController;
    }

    public class OpenControllerRig : ControllerRig
    {
        public Transform headset, vrRoot;
        public Il2CppReferenceArray<Camera> cameras;
        public bool quickmenuEnabled = true, _timeInput = true;
        public Action onLastCameraUpdate;
        public static Il2CppSystem.Action<bool> OnPauseStateChange;
        internal int PausesSent;

        // The game calls these every frame; the mod patches them.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEarlyUpdate() { if (OnPauseStateChange != null) PausesSent++; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRealHeptaEarlyUpdate() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBeginCameraRendering() { CameraRenders++; }
        internal int CameraRenders;
    }

    public class BaseController : MonoBehaviour
    {
        public ControllerRig contRig;
        public Haptor haptor;
        public Handedness handedness;
        public Vector2 _thumbstickAxis;
    }

    public class Haptor : MonoBehaviour
    {
        public BaseController device_Controller;
        public bool hapticsAllowed = true;
    }

    public class Tracker : MonoBehaviour { }

    public class HeadSFX : MonoBehaviour
    {
        public AudioSource mouthSrc;
    }

    public class PhysicsRig : MonoBehaviour
    {
        public RigManager manager;
        public Transform m_head, m_pelvis;
        public GameObject feet, knee;
        public Hand leftHand, rightHand;
        public MarrowEntity marrowEntity;
        public HeadSFX headSfx;
        public Il2CppSLZ.Data.SurfaceData _surfaceDataDefault;
        public Il2CppReferenceArray<ImpactProperties> _impactProperties;
        public bool IsShutDown, IsRagdoll;

        /// <summary>
        /// These four only set IsShutDown and IsRagdoll, which StandIn.Rigs reads to stop walking
        /// and lay the parts in a fixed pose; the game's methods act on the physics body itself.
        /// </summary>
        public void ShutdownRig() => IsShutDown = true;
        public void RagdollRig() => IsRagdoll = true;
        public void TurnOnRig() => IsShutDown = false;
        public void UnRagdollRig() => IsRagdoll = false;
    }

    public class ArtRig : MonoBehaviour
    {
        public RigManager manager;
        internal int Outputs;
        // The art rig copies the physics rig's pose; the mod patches both.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ArtOutputUpdate(PhysicsRig inRig) { Outputs++; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ArtOutputLateUpdate(PhysicsRig inRig) { }
    }

    public class Health : MonoBehaviour
    {
        public enum HealthMode { Normal, Invincible }
        public RigManager _rigManager;
        public float max_Health = 100f, curr_Health = 100f;
        public HealthMode healthMode;
    }

    public class Player_Health : Health
    {
        public bool reloadLevelOnDeath = true;
        public GameObject Vignetter;
    }

    public class PlayerDamageReceiver : MonoBehaviour
    {
        public Health health;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveAttack(Il2CppSLZ.Marrow.Combat.Attack attack)
        {
            // Damage only lowers curr_Health, clamped at zero, and prints it; reaching zero brings
            // no death or level reload here, and the attack's type and origin are not read.
            if (health == null || health.healthMode == Health.HealthMode.Invincible) return;
            health.curr_Health = Math.Max(0f, health.curr_Health - attack.damage);
            StandIn.World.Print(FormattableString.Invariant($"[Game] {health._rigManager.name} took {attack.damage:0.#} damage, health {health.curr_Health:0.#}"));
        }
    }

    public class Hand : MonoBehaviour
    {
        /// <summary>What the hand holds.</summary>
        public GameObject Held;
        public void DetachObject() => Held = null;
    }

    public class PhysHand : MonoBehaviour
    {
        public MonoBehaviour inventoryPlug;
    }

    public class Gun : MonoBehaviour
    {
        public Transform firePointTransform;
    }

    public class ImpactProperties : MonoBehaviour
    {
        public enum DecalType { None }
        public DecalType decalType;
        public Il2CppSLZ.Data.SurfaceData surfaceData, _cachedSurfaceData;
        public bool _isSurfaceDataLoaded;
    }

    public class MarrowSettings
    {
        public static MarrowSettings RuntimeInstance { get; internal set; }
        public SpawnableCrateReference DefaultPlayerRig;
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public class MarrowBody : MonoBehaviour { }

    public class MarrowEntity : MonoBehaviour
    {
        public TagList Tags = new();
    }

    public class TagList
    {
        public Il2CppSystem.Collections.Generic.List<BoneTagReference> Tags = new();
    }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public enum AttackType : byte { None = 0, Piercing = 1, Blunt = 2, Stabbing = 3 }

    public class Attack : Il2CppSystem.Object
    {
        public float damage;
        public AttackType attackType;
        public Vector3 origin;
    }
}

namespace Il2CppSLZ.Marrow.Audio
{
    public static class Audio3dManager
    {
        public static UnityEngine.Audio.AudioMixerGroup ui = new(), npcVocals = new();
    }
}

namespace Il2CppSLZ.Data
{
    public class SurfaceData : UnityEngine.Object { }
}

namespace Il2CppSLZ.VRMK
{
    /// <summary>An avatar body with the proportions the mod reads.</summary>
    public class Avatar : MonoBehaviour
    {
        public float eyeHeight = 1.65f, pelvisHeight, chestHeight;
        public float _hipsEllipseX, _hipsEllipseZ, _hipsEllipseNegZ;
        public float _waistEllipseX, _waistEllipseZ, _waistEllipseNegZ;
        public float _chestEllipseX, _chestEllipseZ, _chestEllipseNegZ;
        public float _headEllipseX, _headEllipseZ, _headEllipseNegZ;
        public Il2CppSLZ.Data.SurfaceData surfaceData;
        public Animator animator;
    }
}
