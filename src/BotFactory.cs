/*
 * Builds NPC bodies by cloning the default player rig and later swaps their avatar. CreateRig
 * loads the rig crate asynchronously. OnRigLoaded then clones it under an inactive holder, and
 * Setup strips player-only pieces before the clone is ever activated. After activation,
 * SwapControllers rewires the hand controllers and the caller's callback receives the rig.
 * SwapAvatar is a coroutine that loads an avatar crate, waits with timeouts and reports success as
 * a bool; it shares AddImpactProperties with Setup so each new avatar gets matching impact
 * surfaces.
 */
using System;
using System.Linq;
using System.Collections;
using UnityEngine;
using MelonLoader;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using Il2CppSLZ.Data;

namespace NpcVoiceMod
{
    // Creates NPC bodies from the default player rig, with player-only
    // behaviour, tracking and input removed.
    public static class BotFactory
    {
        /// <summary>
        /// Given to every cloned rig GameObject as its name in OnRigLoaded.
        /// </summary>
        public const string BotName = "[RigManager (Avatar NPC)]";
        /// <summary>
        /// Returns at once; onCreated runs later, when the crate's asset load calls back. If the
        /// settings or the crate are missing, the method logs an error and onCreated is never
        /// invoked.
        /// </summary>
        public static void CreateRig(Vector3 position, Quaternion rotation, Action<RigManager> onCreated)
        {
            MarrowSettings settings = MarrowSettings.RuntimeInstance;
            if (settings == null)
            {
                MelonLogger.Error("[Bot] MarrowSettings missing");
                return;
            }
            SpawnableCrate crate = settings.DefaultPlayerRig.Crate;
            if (crate == null)
            {
                MelonLogger.Error("[Bot] Default player rig crate missing");
                return;
            }
            // Any exception during rig creation is caught and logged here, so onCreated is skipped
            // when creation fails.
            crate.LoadAsset(new Action<GameObject>((GameObject asset) =>
            {
                try { OnRigLoaded(asset, position, rotation, onCreated); }
                catch (Exception e) { MelonLogger.Error("[Bot] Rig creation failed: " + e); }
            }));
        }

        private static void OnRigLoaded(GameObject asset, Vector3 position, Quaternion rotation, Action<RigManager> onCreated)
        {
            if (asset == null)
            {
                MelonLogger.Error("[Bot] Rig asset is null");
                return;
            }
            // Passing true includes inactive children, so the RigManager is found even if the
            // prefab's object is disabled.
            RigManager assetRig = asset.GetComponentInChildren<RigManager>(true);
            // The clone is parented under this inactive holder so it stays inactive in the
            // hierarchy while Setup removes components. This keeps those components from running
            // their enable logic first.
            GameObject holder = new GameObject("NpcVoiceMod_Temp");
            holder.SetActive(false);
            GameObject rigObject = UnityEngine.Object.Instantiate(assetRig.gameObject, holder.transform);
            rigObject.name = BotName;
            rigObject.SetActive(false);
            // Only the yaw of the requested rotation is kept. For example, pitch 30 and yaw 90
            // become Euler(0, 90, 0), so the body stands upright.
            rigObject.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, rotation.eulerAngles.y, 0f));

            RigManager rm = rigObject.GetComponent<RigManager>();
            Setup(rm);

            // Detaching first matters because destroying the holder would also destroy the rig
            // still parented under it.
            rigObject.transform.parent = null;
            UnityEngine.Object.Destroy(holder);
            // Activation happens only after Setup, so the removed player components never start on
            // the NPC.
            rigObject.SetActive(true);

            // Runs after activation, on the live controller rig.
            SwapControllers(rm);
            MelonLogger.Msg("[Bot] Player body created");
            onCreated?.Invoke(rm);
        }

        private static void Setup(RigManager rm)
        {
            // TryCast yields null when the controller rig is not an OpenControllerRig. In that
            // case every controller-rig step below is skipped.
            OpenControllerRig openControllerRig = rm.ControllerRig.TryCast<OpenControllerRig>();
            Player_Health playerHealth;
            // Removes the player bone tag by its barcode ID so the body is not tagged as the
            // player; a failure only logs a warning.
            try { rm.physicsRig.marrowEntity.Tags.Tags.RemoveAll((Il2CppSystem.Predicate<BoneTagReference>)new Func<BoneTagReference, bool>((BoneTagReference t) => t.Barcode.ID == "SLZ.Marrow.BoneTag.Player")); }
            catch (Exception e) { MelonLogger.Warning("[Bot] tag: " + e.Message); }
            if (openControllerRig != null)
            {
                // DestroyImmediate removes these at once, so the component searches later in Setup
                // no longer find them.
                foreach (MarrowBody marrowBody in openControllerRig.GetComponentsInChildren<MarrowBody>(true)) UnityEngine.Object.DestroyImmediate(marrowBody);
                foreach (Tracker tracker in openControllerRig.GetComponentsInChildren<Tracker>(true)) UnityEngine.Object.DestroyImmediate(tracker.gameObject);
                MarrowEntity entity = openControllerRig.GetComponent<MarrowEntity>();
                if (entity != null) UnityEngine.Object.DestroyImmediate(entity);
            }

            playerHealth = rm.health.TryCast<Player_Health>();
            if (playerHealth != null)
            {
                // Stops the NPC from reloading the level on death and makes it invincible.
                playerHealth.reloadLevelOnDeath = false;
                playerHealth.healthMode = Health.HealthMode.Invincible;
                if (playerHealth.Vignetter != null)
                {
                    // The health component is pointed at a disabled copy of the vignetter with its
                    // renderer turned off.
                    GameObject vignetter = UnityEngine.Object.Instantiate(playerHealth.Vignetter);
                    SkinnedMeshRenderer vignetterRenderer = vignetter.GetComponent<SkinnedMeshRenderer>();
                    if (vignetterRenderer != null) vignetterRenderer.enabled = false;
                    vignetter.SetActive(false);
                    playerHealth.Vignetter = vignetter;
                }
            }

            // NPC bodies should not sound like the player's mouth.
            try { AudioSource mouthSrc = rm.physicsRig.headSfx.mouthSrc; mouthSrc.spatialBlend = 1f; mouthSrc.mute = true; } catch { }

            if (openControllerRig != null)
            {
                // NPCs must not apply player-only rig behavior.
                openControllerRig.quickmenuEnabled = false;
                openControllerRig._timeInput = false;
                rm.remapHeptaRig.doubleJump = false;

                // Strip camera and audio listener components from the headset.
                Transform headset = openControllerRig.headset;
                // Entries are matched against Il2Cpp type names, not managed types, so a spelling
                // difference means the component survives.
                var unwanted = new System.Collections.Generic.HashSet<string> {
                    "AudioListener", "CameraSettings", "StreamingController", "VolumetricRendering", "UniversalAdditionalCameraData"
                };
                foreach (Component c in headset.GetComponents<Component>())
                {
                    if (c != null && unwanted.Contains(c.GetIl2CppType().Name))
                        try { UnityEngine.Object.DestroyImmediate(c); } catch { }
                }
                // The Camera is removed separately, after the listed components.
                Camera cam = headset.GetComponent<Camera>();
                if (cam != null) UnityEngine.Object.DestroyImmediate(cam);
                // Replaced with an empty array so the rig holds no camera references.
                openControllerRig.cameras = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Camera>(0);

                // An NPC body must never follow hardware poses. Remove only
                // tracking drivers from the headset and controllers.
                var trackedParts = new System.Collections.Generic.List<string>();
                foreach (Transform part in new Transform[] { headset, rm.ControllerRig.leftController.transform, rm.ControllerRig.rightController.transform })
                {
                    foreach (Component c in part.GetComponents<Component>())
                    {
                        if (c == null) continue;
                        string tn = c.GetIl2CppType().Name;
                        trackedParts.Add(part.name + ":" + tn);
                        // The substring "PoseDriver" already covers "TrackedPoseDriver".
                        // "XRController" and "ActionBasedController" must match exactly, so a name
                        // like "XRControllerInput" is kept.
                        if (tn.Contains("TrackedPoseDriver") || tn.Contains("PoseDriver") || tn == "XRController" || tn == "ActionBasedController")
                        {
                            // Disable first, then destroy.
                            try { Behaviour b = c.TryCast<Behaviour>(); if (b != null) b.enabled = false; UnityEngine.Object.DestroyImmediate(c); } catch { }
                            // Logged even when the destroy call above threw and was swallowed.
                            MelonLogger.Msg("[Bot] removed tracking component " + tn);
                        }
                    }
                }

                // Diagnostic: what drives this body now?
                if (Settings.DebugLog.Value)
                    MelonLogger.Msg("[Bot] tracking parts: " + string.Join(", ", trackedParts));

                // Clears the camera-update callback and untags the headset so it is not treated as
                // the player's camera object.
                openControllerRig.onLastCameraUpdate = null;
                headset.tag = "Untagged";
            }

            // Clean up rig components not suited for NPCs.
            DestroyByTypeName(rm.gameObject, "PlayerAvatarArt");
            DestroyByTypeName(rm.gameObject, "UIControllerInput");
            // Disable inventory ammo receivers so NPCs do not pick up ammo.
            foreach (Component c in rm.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                // Only the collider on the receiver's own GameObject is disabled; the receiver
                // component itself stays.
                if (c.GetIl2CppType().Name == "InventoryAmmoReceiver")
                {
                    Collider icol = c.GetComponent<Collider>();
                    if (icol != null) icol.enabled = false;
                }
            }
            try
            {
                // A null hand or rig throws, and the silent catch then skips the remaining hands.
                foreach (Hand hand in new Hand[] { rm.physicsRig.leftHand, rm.physicsRig.rightHand })
                {
                    PhysHand physHand = hand.GetComponent<PhysHand>();
                    if (physHand != null && physHand.inventoryPlug != null)
                    {
                        physHand.inventoryPlug.enabled = false;
                        physHand.inventoryPlug.gameObject.SetActive(false);
                    }
                }
            }
            catch { }

            // NPC hands must not trigger the player's haptic output.
            try
            {
                foreach (BaseController ctrl in new BaseController[] { rm.ControllerRig.leftController, rm.ControllerRig.rightController })
                {
                    // Haptics are both disallowed and the component disabled on each controller
                    // that has a Haptor.
                    Haptor haptor = ctrl.GetComponent<Haptor>();
                    if (haptor != null) { haptor.hapticsAllowed = false; haptor.enabled = false; }
                }
            }
            catch { }

            // Runs last, once all stripping is done.
            AddImpactProperties(rm);
        }

        /// <summary>
        /// Adds a new BaseController on the same GameObject for each hand and makes the controller
        /// rig point at it. The new controller gets its contRig, haptor link and handedness set;
        /// the old component stays on the object.
        /// </summary>
        private static void SwapControllers(RigManager rm)
        {
            ControllerRig cRig = rm.ControllerRig;
            // Have to clone the controllers, otherwise the bot will control the actual XR hands
            Haptor lhaptor = cRig.leftController.haptor;
            cRig.leftController = cRig.leftController.gameObject.AddComponent<BaseController>();
            cRig.leftController.contRig = cRig;
            if (lhaptor != null) lhaptor.device_Controller = cRig.leftController;
            cRig.leftController.handedness = Handedness.LEFT;
            Haptor rhaptor = cRig.rightController.haptor;
            cRig.rightController = cRig.rightController.gameObject.AddComponent<BaseController>();
            cRig.rightController.contRig = cRig;
            if (rhaptor != null) rhaptor.device_Controller = cRig.rightController;
            cRig.rightController.handedness = Handedness.RIGHT;
        }

        /// <summary>
        /// Chooses the avatar's surface data when available, otherwise the physics rig default. It
        /// then makes sure every rigidbody except the knee and feet has an ImpactProperties using
        /// that surface, and stores the result as the rig's impact array.
        /// </summary>
        private static void AddImpactProperties(RigManager rm)
        {
            try
            {
                PhysicsRig physicsRig = rm.physicsRig;
                SurfaceData defaultSurface = physicsRig._surfaceDataDefault;
                try
                {
                    if (rm.avatar != null && rm.avatar.surfaceData != null) defaultSurface = rm.avatar.surfaceData;
                }
                catch { }

                System.Collections.Generic.List<ImpactProperties> list = new System.Collections.Generic.List<ImpactProperties>();
                foreach (Rigidbody rb in physicsRig.GetComponentsInChildren<Rigidbody>(true))
                {
                    GameObject go = rb.gameObject;
                    // The knee and feet objects are skipped and get no impact properties.
                    if (go == physicsRig.knee) continue;
                    if (go == physicsRig.feet) continue;
                    ImpactProperties ip = rb.GetComponent<ImpactProperties>();
                    if (ip == null)
                    {
                        ip = go.AddComponent<ImpactProperties>();
                        // Only newly added components get this decal type; existing ones keep
                        // theirs.
                        ip.decalType = (ImpactProperties.DecalType)(-1);
                    }
                    ip.surfaceData = defaultSurface;
                    // Sets the cached surface data and marks it as loaded so it is treated as
                    // already available.
                    try { ip._cachedSurfaceData = defaultSurface; ip._isSurfaceDataLoaded = true; } catch { }
                    list.Add(ip);
                }
                // Replaces the whole array with everything collected, both existing and newly
                // added components.
                physicsRig._impactProperties = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<ImpactProperties>(list.ToArray());
            }
            catch (Exception e) { MelonLogger.Warning("[Bot] impact properties: " + e.Message); }
        }

        /// <summary>
        /// Searches inactive children too and compares exact Il2Cpp type names. A failed destroy is
        /// ignored and the loop continues.
        /// </summary>
        private static void DestroyByTypeName(GameObject root, string typeName)
        {
            foreach (Component c in root.GetComponentsInChildren<Component>(true))
            {
                if (c != null && c.GetIl2CppType().Name == typeName)
                    try { UnityEngine.Object.DestroyImmediate(c); } catch { }
            }
        }

        // Loads the avatar crate for the barcode, attaches it to the rig and
        // swaps the rig's avatar. Reports success through done.
        public static IEnumerator SwapAvatar(RigManager rm, string barcode, Action<bool> done)
        {
            AvatarCrate crate = new AvatarCrateReference(barcode).Crate;
            // A barcode that resolves to no crate reports false right away.
            if (crate == null) { done?.Invoke(false); yield break; }
            bool loaded = false;
            GameObject asset = null;
            // The callback only sets these locals; if it fires after the timeout, the values are
            // no longer read.
            crate.LoadAsset(new Action<GameObject>((GameObject g) => { loaded = true; asset = g; }));
            // Waits up to 15 seconds of game time. If the asset has not arrived by then, asset is
            // still null and the swap reports false.
            float timeout = Time.time + 15f;
            while (!loaded && Time.time < timeout) yield return null;
            // Also covers the rig having been destroyed while the crate was loading.
            if (rm == null || asset == null) { done?.Invoke(false); yield break; }
            GameObject body = UnityEngine.Object.Instantiate(asset);
            body.SetActive(false);
            body.name = asset.name;
            // Parent the new body under the rig before swapping.
            body.transform.parent = rm.transform;
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            // GetComponentInParent checks the body itself before its parents; the child search is
            // the fallback.
            Il2CppSLZ.VRMK.Avatar avatar = body.GetComponentInParent<Il2CppSLZ.VRMK.Avatar>(true);
            if (avatar == null) avatar = body.GetComponentInChildren<Il2CppSLZ.VRMK.Avatar>(true);
            rm.SwapAvatar(avatar);
            // Gives the swap up to 10 seconds to show up as rm.avatar.
            timeout = Time.time + 10f;
            while (rm != null && rm.avatar != avatar && Time.time < timeout) yield return null;
            // If the rig is destroyed while waiting, the coroutine ends without invoking done.
            if (rm == null) yield break;
            // Point the rig's avatar reference at the loaded crate's barcode.
            rm._avatarCrate = new AvatarCrateReference(crate.Barcode);
            // Listener exceptions are swallowed so impact setup and the done report still run.
            try { rm.onAvatarSwapped?.Invoke(); } catch { }
            try { rm.onAvatarSwapped2?.Invoke(crate.Barcode); } catch { }
            // Re-apply impact properties for the new avatar.
            AddImpactProperties(rm);
            // Mutes the mouth again for the new avatar.
            try { rm.physicsRig.headSfx.mouthSrc.mute = true; } catch { }
            // Reports true only if the rig's avatar is now the new one. After a timeout this is
            // false, while the new body stays parented under the rig.
            done?.Invoke(rm.avatar == avatar);
        }
    }
}
