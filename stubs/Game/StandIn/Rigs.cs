// The stand-in game body: builds the rig and avatar assets, the warehouse from the avatars data
// file, the player's rig, and each frame runs what the game runs on every rig, then moves the
// body plainly from its left stick.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Rigs
    {
        public const float WalkSpeed = 2f;       // m/s at full stick
        static GameObject _rigAsset;
        static readonly Dictionary<string, GameObject> _avatarAssets = new();

        /// <summary>Reads "barcode|title|eye height[|redacted]" lines and makes the warehouse.</summary>
        public static void LoadWarehouse(string avatarsFile)
        {
            var wh = new AssetWarehouse();
            var rigCrate = new SpawnableCrate { Barcode = new Barcode("StandIn.Rig.PlayerRig"), Title = "Player Rig", Asset = RigAsset };
            wh.Crates.Add(rigCrate);
            foreach (var raw in File.ReadAllLines(avatarsFile))
            {
                var p = raw.Split('|');
                // Lines starting with # and lines with fewer than three fields are skipped; the
                // game fills its warehouse from pallets, not from a file like this.
                if (raw.TrimStart().StartsWith("#") || p.Length < 3) continue;
                string title = p[1].Trim();
                float eye = float.Parse(p[2], CultureInfo.InvariantCulture);
                wh.Crates.Add(new AvatarCrate
                {
                    Barcode = new Barcode(p[0].Trim()), Title = title, Redacted = p.Length > 3 && p[3].Trim() == "redacted",
                    Asset = () => AvatarAsset(title, eye)
                });
            }
            AssetWarehouse.Instance = wh;
            MarrowSettings.RuntimeInstance = new MarrowSettings { DefaultPlayerRig = new SpawnableCrateReference { Crate = rigCrate } };
        }

        public static void SetReady() => AssetWarehouse.ready = true;

        static GameObject Child(GameObject parent, string name, Vector3 local)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = local;
            return go;
        }

        /// <summary>The default player rig, kept inactive as an asset.</summary>
        static GameObject RigAsset()
        {
            if (_rigAsset) return _rigAsset;
            var root = new GameObject("[RigManager (Blank)]");
            root.SetActive(false);
            Object.DontDestroyOnLoad(root);
            var rm = root.AddComponent<RigManager>();
            rm.remapHeptaRig = root.AddComponent<RemapRig>();
            var health = root.AddComponent<Player_Health>();
            health._rigManager = rm;
            rm.health = health;

            var cr = Child(root, "ControllerRig", Vector3.zero);
            var ocr = cr.AddComponent<OpenControllerRig>();
            ocr.manager = rm;
            rm.ControllerRig = ocr;
            ocr.vrRoot = Child(cr, "VRRoot", Vector3.zero).transform;
            var headset = Child(ocr.vrRoot.gameObject, "Headset", new Vector3(0, 1.65f, 0));
            headset.tag = "MainCamera";
            headset.AddComponent<Camera>();
            ocr.headset = headset.transform;
            ocr.cameras = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Camera>(new[] { headset.GetComponent<Camera>() });
            ocr.leftController = Controller(ocr, "LeftController", Handedness.LEFT, -0.25f);
            ocr.rightController = Controller(ocr, "RightController", Handedness.RIGHT, 0.25f);

            var pr = Child(root, "PhysicsRig", Vector3.zero);
            var phys = pr.AddComponent<PhysicsRig>();
            phys.manager = rm;
            rm.physicsRig = phys;
            phys.marrowEntity = pr.AddComponent<MarrowEntity>();
            phys.marrowEntity.Tags.Tags.Add(new BoneTagReference("SLZ.Marrow.BoneTag.Player"));
            phys._surfaceDataDefault = new Il2CppSLZ.Data.SurfaceData { name = "Skin" };
            var head = Child(pr, "Head", new Vector3(0, 1.65f, 0));
            phys.m_head = head.transform;
            phys.headSfx = head.AddComponent<HeadSFX>();
            phys.headSfx.mouthSrc = head.AddComponent<AudioSource>();
            var pelvis = Child(pr, "Pelvis", new Vector3(0, 0.9f, 0));
            pelvis.AddComponent<Rigidbody>();
            phys.m_pelvis = pelvis.transform;
            phys.feet = Child(pr, "Feet", Vector3.zero);
            phys.feet.AddComponent<Rigidbody>();
            phys.knee = Child(pr, "Knee", new Vector3(0, 0.45f, 0));
            phys.knee.AddComponent<Rigidbody>();
            phys.leftHand = PhysHand(pr, "LeftHand");
            phys.rightHand = PhysHand(pr, "RightHand");
            foreach (var part in new[] { head, pelvis })
                part.AddComponent<PlayerDamageReceiver>().health = health;

            var art = Child(root, "ArtRig", Vector3.zero).AddComponent<ArtRig>();
            art.manager = rm;
            rm.artRig = art;
            return _rigAsset = root;
        }

        static BaseController Controller(OpenControllerRig ocr, string name, Handedness h, float x)
        {
            var go = Child(ocr.vrRoot.gameObject, name, new Vector3(x, 0.9f, 0.15f));
            var c = go.AddComponent<BaseController>();
            c.contRig = ocr;
            c.handedness = h;
            c.haptor = go.AddComponent<Haptor>();
            c.haptor.device_Controller = c;
            return c;
        }

        static Hand PhysHand(GameObject pr, string name)
        {
            var go = Child(pr, name, Vector3.zero);
            go.AddComponent<Rigidbody>();
            go.AddComponent<PhysHand>();
            return go.AddComponent<Hand>();
        }

        /// <summary>An avatar body: its proportions scale with the eye height, and it has a jaw bone.</summary>
        static GameObject AvatarAsset(string title, float eye)
        {
            if (_avatarAssets.TryGetValue(title, out var go) && go) return go;
            go = new GameObject(title);
            go.SetActive(false);
            Object.DontDestroyOnLoad(go);
            // Every proportion is a fixed fraction of the eye height, with s = eye / 1.65: with
            // eye 1.8, pelvisHeight is 0.99 and _hipsEllipseX about 0.185; the game's avatars take
            // these from their own models.
            float s = eye / 1.65f;
            var av = go.AddComponent<Il2CppSLZ.VRMK.Avatar>();
            av.eyeHeight = eye; av.pelvisHeight = 0.55f * eye; av.chestHeight = 0.78f * eye;
            av._hipsEllipseX = 0.17f * s; av._hipsEllipseZ = 0.11f * s; av._hipsEllipseNegZ = 0.12f * s;
            av._waistEllipseX = 0.14f * s; av._waistEllipseZ = 0.10f * s; av._waistEllipseNegZ = 0.09f * s;
            av._chestEllipseX = 0.17f * s; av._chestEllipseZ = 0.12f * s; av._chestEllipseNegZ = 0.10f * s;
            av._headEllipseX = 0.10f * s; av._headEllipseZ = 0.11f * s; av._headEllipseNegZ = 0.11f * s;
            av.animator = go.AddComponent<Animator>();
            av.animator.Jaw = Child(go, "Jaw", new Vector3(0, eye - 0.1f * s, 0.03f)).transform;
            _avatarAssets[title] = go;
            return go;
        }

        /// <summary>The player's rig, wearing the given avatar.</summary>
        public static RigManager CreatePlayer(string barcode, Vector3 at)
        {
            var go = Object.Instantiate(RigAsset());
            go.name = "[RigManager (Player)]";
            go.SetActive(true);
            Object.DontDestroyOnLoad(go);
            var rm = go.GetComponent<RigManager>();
            rm.Teleport(at, true);
            BoneLib.Player.RigManager = rm;
            SetPlayerAvatar(barcode);
            return rm;
        }

        public static bool SetPlayerAvatar(string barcode)
        {
            var rm = BoneLib.Player.RigManager;
            var crate = new AvatarCrateReference(barcode).Crate;
            if (rm == null || crate == null) return false;
            var body = Object.Instantiate(crate.Asset());
            body.name = crate.Title;
            rm.SwapAvatar(body.GetComponent<Il2CppSLZ.VRMK.Avatar>());
            rm._avatarCrate = new AvatarCrateReference(crate.Barcode);
            var ocr = (OpenControllerRig)rm.ControllerRig;
            ocr.headset.localPosition = new Vector3(0, rm.avatar.eyeHeight, 0);
            PlaceBody(rm);
            return true;
        }

        public static IEnumerable<RigManager> All()
            => World.Objects.Where(o => o.activeInHierarchy && o.transform.parent == null)
                .Select(o => o.GetComponent<RigManager>()).Where(r => r != null).ToList();

        /// <summary>One frame for every rig: the game's updates (which the mod patches), then the body moves.</summary>
        public static void Frame(float dt)
        {
            foreach (var rm in All())
            {
                if (!rm) continue;
                var ocr = rm.ControllerRig as OpenControllerRig;
                ocr?.OnEarlyUpdate();
                ocr?.OnRealHeptaEarlyUpdate();
                ocr?.OnUpdate();
                ocr?.OnBeginCameraRendering();
                if (!rm) continue;
                rm.artRig?.ArtOutputUpdate(rm.physicsRig);
                rm.artRig?.ArtOutputLateUpdate(rm.physicsRig);
                if (rm) Move(rm, dt);
            }
        }

        static void Move(RigManager rm, float dt)
        {
            var phys = rm.physicsRig;
            var rb = phys.m_pelvis.GetComponent<Rigidbody>();
            var ocr = (OpenControllerRig)rm.ControllerRig;
            // A shut-down or ragdolled rig neither walks nor keeps pushes, and PlaceBody lays its
            // parts in a fixed lying pose rather than letting them fall as the game's ragdoll
            // does.
            if (phys.IsShutDown || phys.IsRagdoll) { rb.velocity = Vector3.zero; rb.Accumulated = Vector3.zero; PlaceBody(rm); return; }
            var stick = rm.ControllerRig.leftController._thumbstickAxis;
            if (stick.sqrMagnitude > 1f) stick.Normalize();
            var walk = Quaternion.Euler(0, ocr.headset.eulerAngles.y, 0) * new Vector3(stick.x, 0, stick.y) * WalkSpeed;
            var v = rb.velocity + rb.Accumulated * dt;
            rb.Accumulated = Vector3.zero;
            v.y = 0;
            // The body carries the stick's velocity plus any push, which fades.
            v = walk + (v - walk) * Mathf.Exp(-4f * dt);
            rb.velocity = v;
            var feet = rm.transform.position + v * dt;
            // The feet snap to the first non-trigger hit within 1.5 m down from half a metre above
            // them; with no hit the height stays as it was, so nothing falls here as it would
            // under the game's gravity.
            if (Physics.Raycast(feet + Vector3.up * 0.5f, Vector3.down, out var hit, 1.5f, ~0, QueryTriggerInteraction.Ignore))
                feet.y = hit.point.y;
            rm.transform.position = feet;
            PlaceBody(rm);
        }

        /// <summary>The physics parts follow the rig's feet, headset and controllers (or lie on the ground).</summary>
        public static void PlaceBody(RigManager rm)
        {
            var phys = rm.physicsRig;
            var ocr = (OpenControllerRig)rm.ControllerRig;
            var feet = rm.transform.position;
            float eye = rm.avatar != null ? rm.avatar.eyeHeight : 1.65f;
            phys.feet.transform.position = feet;
            bool down = phys.IsRagdoll || phys.IsShutDown;
            var fwd = Quaternion.Euler(0, ocr.vrRoot.eulerAngles.y, 0);
            phys.m_pelvis.position = down ? feet + Vector3.up * 0.15f : feet + Vector3.up * eye * 0.53f;
            phys.knee.transform.position = feet + Vector3.up * (down ? 0.1f : eye * 0.28f);
            phys.m_head.position = down ? feet + fwd * new Vector3(0, 0.15f, eye * 0.9f) : ocr.headset.position;
            phys.m_head.rotation = ocr.headset.rotation;
            phys.leftHand.transform.position = down ? feet + fwd * new Vector3(-0.4f, 0.1f, 0.5f) : rm.ControllerRig.leftController.transform.position;
            phys.rightHand.transform.position = down ? feet + fwd * new Vector3(0.4f, 0.1f, 0.5f) : rm.ControllerRig.rightController.transform.position;
            phys.leftHand.transform.rotation = rm.ControllerRig.leftController.transform.rotation;
            phys.rightHand.transform.rotation = rm.ControllerRig.rightController.transform.rotation;
            if (rm.avatar != null) rm.avatar.transform.position = feet;
        }
    }
}
