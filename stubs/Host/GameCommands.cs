// The host's game commands: the player, the level's ground, NPC rigs, guns, hits, microphone.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace Host
{
    public partial class Interpreter
    {
        const string GameHelp = @"
  avatar BARCODE | move X Z | turn YAW [PITCH] | hand left|right X Y Z | hand left|right off   (the player)
  ground NAME X1 Z1 X2 Z2 | npcs | grab N | gun hold | gun drop | hit N DAMAGE [TYPE]
  mic FILE.wav | mic off";

        static RigManager PlayerRig => BoneLib.Player.RigManager;
        static OpenControllerRig PlayerControls => (OpenControllerRig)PlayerRig.ControllerRig;

        static RigManager[] Npcs() => StandIn.Rigs.All().Where(r => r != PlayerRig).ToArray();

        static RigManager Npc(string n)
        {
            var all = Npcs();
            int i = int.Parse(n);
            if (i < 0 || i >= all.Length) throw new InvalidOperationException($"no NPC {i} (npcs lists them)");
            return all[i];
        }

        static string V(Vector3 v) => v.ToString();

        bool GameCommand(string cmd, string rest)
        {
            var a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (cmd)
            {
                case "avatar":
                    Print(StandIn.Rigs.SetPlayerAvatar(rest) ? "[Host] you are now " + PlayerRig.avatar.name : "[Host] no avatar " + rest);
                    return true;
                case "move":
                    PlayerRig.Teleport(new Vector3(F(a[0]), 0, F(a[1])), true);
                    Print("[Host] you stand at " + V(PlayerRig.transform.position));
                    return true;
                case "turn":
                    PlayerControls.vrRoot.rotation = Quaternion.Euler(0, F(a[0]), 0);
                    PlayerControls.headset.localRotation = Quaternion.Euler(a.Length > 1 ? F(a[1]) : 0, 0, 0);
                    StandIn.Rigs.PlaceBody(PlayerRig);
                    Print("[Host] you look along " + V(BoneLib.Player.Head.forward));
                    return true;
                case "hand":
                    SetHand(a[0] == "left", a.Length > 3 ? new Vector3(F(a[1]), F(a[2]), F(a[3])) : (Vector3?)null);
                    return true;
                case "mic":
                    SetMicrophone(rest == "off" ? null : Path.GetFullPath(rest));
                    return true;
                case "ground":
                    AddGround(a[0], F(a[1]), F(a[2]), F(a[3]), F(a[4]));
                    return true;
                case "grab":
                    // The grab hook fires at once with the NPC's pelvis and the right hand,
                    // without the hand reaching or closing on it, unlike a grab in the game, which
                    // needs the hand there.
                    BoneLib.Hooking.FireGrabObject(Npc(a[0]).physicsRig.m_pelvis.gameObject, BoneLib.Player.RightHand);
                    Print("[Host] you grab NPC " + a[0]);
                    return true;
                case "gun":
                    HoldGun(a[0] == "hold");
                    return true;
                case "hit":
                    var attack = new Il2CppSLZ.Marrow.Combat.Attack
                    {
                        damage = F(a[1]), origin = BoneLib.Player.Head.position,
                        attackType = (Il2CppSLZ.Marrow.Combat.AttackType)(a.Length > 2 ? byte.Parse(a[2]) : 0)
                    };
                    Print($"[Host] you hit NPC {a[0]} for {attack.damage} ({attack.attackType})");
                    Npc(a[0]).physicsRig.m_pelvis.GetComponent<PlayerDamageReceiver>().ReceiveAttack(attack);
                    return true;
                case "npcs":
                    ListNpcs();
                    return true;
                default:
                    return false;
            }
        }

        void SetHand(bool left, Vector3? at)
        {
            var c = left ? PlayerControls.leftController : PlayerControls.rightController;
            if (at != null) c.transform.position = at.Value;
            else c.transform.localPosition = new Vector3(left ? -0.25f : 0.25f, 0.9f, 0.15f);
            StandIn.Rigs.PlaceBody(PlayerRig);
            Print($"[Host] {(left ? "left" : "right")} hand at " + V(c.transform.position));
        }

        /// <summary>A flat ground piece on y = 0; its object and materials carry the name.</summary>
        void AddGround(string name, float x1, float z1, float x2, float z2)
        {
            var go = new GameObject(name);
            var c = go.AddComponent<Collider>();
            c.Min = new Vector3(Math.Min(x1, x2), 0, Math.Min(z1, z2));
            c.Max = new Vector3(Math.Max(x1, x2), 0, Math.Max(z1, z2));
            c.sharedMaterial = new PhysicMaterial(name);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(name);
            Print($"[Host] ground '{name}' from {V(c.Min)} to {V(c.Max)}");
        }

        GameObject _gun;

        /// <summary>A gun in the player's right hand, its fire point aimed where the head looks.</summary>
        void HoldGun(bool hold)
        {
            // The gun is a bare object with a Gun component and a FirePoint child. It is set as
            // held rather than grabbed, and AimGun moves it to the hand with the head's rotation
            // every frame. A held gun in the game follows the hand's physics instead.
            if (_gun) UnityEngine.Object.Destroy(_gun);
            BoneLib.Player.RightHand.DetachObject();
            if (hold)
            {
                _gun = new GameObject("Gun");
                var fire = new GameObject("FirePoint");
                fire.transform.SetParent(_gun.transform, false);
                _gun.AddComponent<Gun>().firePointTransform = fire.transform;
                BoneLib.Player.RightHand.Held = _gun;
                AimGun();
            }
            Print(hold ? "[Host] you hold a gun, aimed along " + V(BoneLib.Player.Head.forward) : "[Host] you drop the gun");
        }

        void AimGun()
        {
            if (!_gun || BoneLib.Player.RightHand.Held != _gun) return;
            _gun.transform.position = BoneLib.Player.RightHand.transform.position;
            _gun.transform.rotation = BoneLib.Player.Head.rotation;
        }

        [DllImport("winmm.dll")] static extern void StandInSetMicInput(string wavPath);

        /// <summary>The microphone input for both stand-in devices: Unity's and winmm's.</summary>
        void SetMicrophone(string wav)
        {
            float[] mono = null;
            int rate = 0;
            if (wav != null) mono = ReadWav(wav, out rate);
            // Unity's Microphone has no way to set its input. Here it is given the mono samples
            // and their rate, and null with rate 0 silences it.
            UnityEngine.Microphone.SetInput(mono, rate);
            try { StandInSetMicInput(wav); } catch (DllNotFoundException) { Print("[Host] winmm stand-in not built: the speech microphone stays silent"); }
            Print(wav == null ? "[Host] microphone off" : $"[Host] microphone plays {wav} ({(float)mono.Length / rate:0.00} s)");
        }

        /// <summary>A 16-bit PCM WAV, mixed to mono.</summary>
        static float[] ReadWav(string path, out int rate)
        {
            using var r = new BinaryReader(File.OpenRead(path));
            r.ReadBytes(12);
            int channels = 1; rate = 16000;
            while (true)
            {
                string id = new string(r.ReadChars(4));
                int size = r.ReadInt32();
                if (id == "fmt ")
                {
                    r.ReadInt16(); channels = r.ReadInt16(); rate = r.ReadInt32();
                    r.ReadBytes(size - 8);
                }
                else if (id == "data")
                {
                    var mono = new float[size / 2 / channels];
                    for (int i = 0; i < mono.Length; i++)
                    {
                        float sum = 0;
                        for (int c = 0; c < channels; c++) sum += r.ReadInt16() / 32768f;
                        mono[i] = sum / channels;
                    }
                    return mono;
                }
                else r.ReadBytes(size + (size & 1));
            }
        }

        void ListNpcs()
        {
            var all = Npcs();
            Print($"[Host] {all.Length} NPC rigs");
            for (int i = 0; i < all.Length; i++)
            {
                var rm = all[i];
                var ocr = (OpenControllerRig)rm.ControllerRig;
                var voice = rm.physicsRig.m_head.GetComponentsInChildren<AudioSource>(true).FirstOrDefault(s => s.isPlaying);
                var jaw = rm.avatar != null ? rm.avatar.animator.Jaw : null;
                Print(
                    $"[Host] NPC {i}: {rm.name} avatar '{(rm.avatar != null ? rm.avatar.name : "default body")}' at {V(rm.transform.position)} yaw {ocr.vrRoot.eulerAngles.y:0} " +
                    $"ragdoll {(rm.physicsRig.IsRagdoll ? "yes" : "no")} stick ({rm.ControllerRig.leftController._thumbstickAxis.x:0.00}, {rm.ControllerRig.leftController._thumbstickAxis.y:0.00}) " +
                    $"head {V(ocr.headset.localPosition)} look {V(ocr.headset.localEulerAngles)} " +
                    $"left hand {V(rm.ControllerRig.leftController.transform.localPosition)} right hand {V(rm.ControllerRig.rightController.transform.localPosition)} " +
                    $"jaw {(jaw != null ? jaw.localEulerAngles.x : 0f):0.0} voice {(voice != null ? "'" + voice.clip.name + "'" : "silent")}");
            }
        }
    }
}
