/*
 * Drives one NPC built on a game player rig. Each frame Tick works through its behaviour in
 * priority order: touch, weapon surrender, greeting, small talk, reacting, following, staying,
 * fleeing, chatting, then shopkeeper or pedestrian logic. Tick writes a move direction, speed,
 * yaw, look target and gestures, and OverrideTracking turns them into headset and controller poses
 * plus a left-stick value, so the rig walks through its own locomotion. Voice lines come through
 * Say, and MouthOpen reads their envelope. In multiplayer the owner packs a float snapshot with
 * WriteNetPose. Copies (IsRemote) skip the brain, glide toward the snapshot and send hits and
 * touches to the owner. Init must run before any tracking, and OnAvatarReady re-reads the body
 * proportions after the avatar changes.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace NpcVoiceMod
{
    /// <summary>
    /// Tick and OverrideTracking share all per-NPC state held here. Tick writes the decision fields
    /// (_moveDir, _moveSpeed, _lookAt, _yaw, gestures), and OverrideTracking reads them to build
    /// the pose and stick input.
    /// </summary>
    public class BotNpc
    {
        public RigManager Rig;
        public NpcPreset Preset;
        public string AvatarBarcode;
        public string AvatarTitle;
        public Vector3 Home;
        /// <summary>
        /// Tick, React, OnTouched and CanChat all return early unless Ready is set. Dead stops the
        /// brain and is switched by Die, DieLocal and Revive.
        /// </summary>
        public bool Ready, Dead;
        /// <summary>
        /// Normalised health starting at 1. ApplyDamage subtracts scaled damage and calls Die at 0
        /// or below, and Revive sets it back to 1.
        /// </summary>
        public float Health = 1f;
        public int ErrorCount;

        /// <summary>
        /// Init floors this at 0.01, so the division in ApplyDamage never divides by zero.
        /// </summary>
        float _maxRigHealth = 1f;        // RigHealth.max_Health, damage is normalised by it

        // ---- multiplayer sync -------------------------------------------
        public int NetId;
        public byte Owner;
        public bool IsRemote;    // copy of someone else's NPC: no AI, driven by snapshots

        /// <summary>
        /// Eye height in metres. 1.65 counts as the standard rig, so _eye / 1.65 is the scale
        /// factor for poses and torso fallbacks. OnAvatarReady replaces it only when the avatar
        /// reports more than 0.2.
        /// </summary>
        float _eye = 1.65f;

        /// <summary>
        /// React and OnTouched set this target. When it is null, Tick faces the player's head
        /// instead, and Tick clears it once both listening and reacting have expired.
        /// </summary>
        Vector3? _talkTarget;    // who to face while answering or listening

        /// <summary>
        /// Rig parts cached by Init. When _headset is null, OverrideTracking and ReapplyPose return
        /// at once.
        /// </summary>
        OpenControllerRig _ocr;
        Transform _headset, _leftCtrl, _rightCtrl, _vrRoot;
        BaseController _leftInput, _rightInput;
        /// <summary>
        /// The pelvis rigidbody is the body reference for position, velocity, touch tests and the
        /// extra pushes when stuck or chasing a snapshot.
        /// </summary>
        Rigidbody _pelvis;
        Transform _leftPhysHand, _rightPhysHand;

        AudioSource _voice;
        /// <summary>
        /// _lastLine goes to the voice library so the same line is not picked twice in a row.
        /// _currentLine and _lineStart index the mouth envelope in MouthOpen.
        /// </summary>
        VoiceLine _lastLine, _currentLine;
        float _lineStart;

        // locomotion
        readonly List<Vector3> _path = new();
        /// <summary>
        /// A null target means there is no route. GoTo fills _path with navmesh corners, and
        /// FollowPath walks them using _pathIndex.
        /// </summary>
        Vector3? _moveTarget;
        int _pathIndex;
        /// <summary>
        /// _speed is the cruise speed set by each GoTo call, and _nextRepath is the time after
        /// which GoTo recomputes a route to the same spot.
        /// </summary>
        float _nextRepath, _yaw, _speed = 0.45f;
        Vector3 _moveDir;
        /// <summary>
        /// _moveSpeed is the stick magnitude commanded this frame, and Tick resets it to zero
        /// before deciding. _steerOffset is a learned heading correction in degrees, clamped to
        /// ±60.
        /// </summary>
        float _moveSpeed, _steerOffset;
        /// <summary>
        /// _waitUntil pauses FollowPath and the pedestrian's target picking. _stuckTimer counts up
        /// while the body barely moves.
        /// </summary>
        float _waitUntil, _stuckTimer;
        Vector3 _lastPos;
        /// <summary>
        /// Closest distance reached to the current corner and when it last improved. FollowPath
        /// uses them to skip a corner it cannot reach.
        /// </summary>
        float _cornerBestDist = float.MaxValue;
        float _cornerProgressTime;
        Vector3? _lookAt;

        // gestures
        GestureDef _gesture;
        /// <summary>
        /// _gestureBlend runs from 0 to 1 and covers its full range in 0.35 s, fading gestures in
        /// and out.
        /// </summary>
        float _gestureUntil, _gestureStart, _gestureBlend;
        /// <summary>
        /// The last pose a gesture produced. It is held so that the fade-out after the gesture ends
        /// still has a target to blend from.
        /// </summary>
        Pose _lastGesturePose;
        bool _hasLastGesturePose;
        /// <summary>
        /// The names of the most recent idle animations, at most 15, so TryIdleAnimation avoids
        /// repeating them.
        /// </summary>
        readonly List<string> _recentIdle = new();
        float _nextIdleAnim;

        // behaviour state
        float _followUntil, _stayUntil;
        /// <summary>
        /// Offsets added to the hand targets. OverrideTracking zeroes them every frame, as do
        /// OnAvatarReady, Revive and TeleportTo.
        /// </summary>
        Vector3 _leftCorr, _rightCorr;
        float _idleLookYaw, _nextIdleLook;
        /// <summary>
        /// Weight from 0 to 1 of the head-nod oscillation. It rises while a shopkeeper talks.
        /// </summary>
        float _nod;
        /// <summary>
        /// Every cooldown here is an absolute Time.time deadline, not a duration.
        /// </summary>
        float _nextSmallTalk, _greetCooldown, _fearCooldown, _touchCooldown, _painCooldown;
        float _nextTouchLine;
        float _nextBeckon;
        float _nextPassWave;
        bool _playerWasNear;
        /// <summary>
        /// _fleeUntil keeps the flee route active. _surrenderUntil is pushed forward each frame a
        /// weapon is aimed, and _surrendering stays set until that time passes.
        /// </summary>
        float _fleeUntil;
        float _surrenderUntil;
        bool _surrendering;

        // tracking translation
        Vector3 _poseL, _poseR;
        /// <summary>
        /// The last computed tracking pose, local to vrRoot. It is kept so ReapplyPose can write it
        /// again, WriteNetPose can send it, and copies can glide it toward snapshots.
        /// </summary>
        Vector3 _poseHeadPos = new Vector3(0, 1.65f, 0);
        Quaternion _poseHeadRot = Quaternion.identity;
        Quaternion _poseLR = Quaternion.identity, _poseRR = Quaternion.identity;

        // conversation state
        float _reactUntil;        // while > now: talking back to the player, facing them
        bool _greeted;
        float _attentionUntil;    // while > now: the NPC is listening to the player
        bool _turningToPlayer;     // hysteresis for turning to look at the player
        /// <summary>
        /// The expected end time of the last line, adjusted for pitch. Non-interrupting Say calls
        /// wait until this plus the LineGap setting.
        /// </summary>
        float _lastLineEnd;
        /// <summary>
        /// _nextChat rate-limits NPC-to-NPC chats. _chatPartner and _chatUntil hold the chat in
        /// progress.
        /// </summary>
        float _nextChat;
        BotNpc _chatPartner;
        float _chatUntil;
        /// <summary>
        /// The jaw bone is looked up at most once per avatar. _jawSearched stops repeated lookups
        /// even when no jaw is found.
        /// </summary>
        Transform _jaw;
        Quaternion _jawRest;
        bool _jawSearched;
        /// <summary>
        /// The time before which a copy will not send another touch to the owner.
        /// </summary>
        float _remoteTouchSent;
        // sized from the avatar's own bones, see ReadBodyShape
        readonly List<Ring> _torso = new();
        /// <summary>
        /// Head ellipse radii in metres. ReadBodyShape may overwrite them from the avatar.
        /// </summary>
        float _headRX = 0.10f, _headRZ = 0.11f;

        /// <summary>
        /// One horizontal slice of the torso at floor height Y. X is the half-width, Z the extent
        /// to the front and NegZ the extent to the back.
        /// </summary>
        struct Ring { public float Y, X, Z, NegZ; }

        public float Yaw => _yaw;
        public Vector3 Feet => Rig.physicsRig.feet.transform.position;
        public Vector3 HeadPos => Rig.physicsRig.m_head.position;
        /// <summary>
        /// True only while the voice source exists and is playing. It gates small talk, talk
        /// gestures and chats.
        /// </summary>
        public bool IsTalking => _voice != null && _voice.isPlaying;

        /// <summary>
        /// Needs Rig and Home assigned beforehand, and expects the controller rig to be an
        /// OpenControllerRig, because its headset and vrRoot are read directly.
        /// </summary>
        public void Init(float yaw)
        {
            _ocr = Rig.ControllerRig.TryCast<OpenControllerRig>();
            _headset = _ocr.headset;
            _vrRoot = _ocr.vrRoot;
            _leftInput = Rig.ControllerRig.leftController;
            _rightInput = Rig.ControllerRig.rightController;
            _leftCtrl = _leftInput.transform;
            _rightCtrl = _rightInput.transform;
            _pelvis = Rig.physicsRig.m_pelvis.GetComponent<Rigidbody>();
            _leftPhysHand = Rig.physicsRig.leftHand.transform;
            _rightPhysHand = Rig.physicsRig.rightHand.transform;
            _yaw = yaw;

            // If the rig has no readable health, the default of 1 stays in place.
            try { _maxRigHealth = Mathf.Max(0.01f, Rig.health.max_Health); } catch { }

            // voice source, head-mounted 3D
            var go = new GameObject("NpcVoiceMod_Voice");
            // Passing false means the voice object takes no world offset, so it sits at the head
            // bone's origin and moves with the head.
            go.transform.SetParent(Rig.physicsRig.m_head, false);
            _voice = go.AddComponent<AudioSource>();
            _voice.spatialBlend = 1f;
            _voice.minDistance = 1.5f;
            _voice.maxDistance = 30f;
            _voice.playOnAwake = false;
            // If the game's vocal mixer group cannot be read, the source keeps its default output.
            try { _voice.outputAudioMixerGroup = Il2CppSLZ.Marrow.Audio.Audio3dManager.npcVocals; } catch { }

            // A small pitch spread so NPCs sharing lines sound slightly different. Say divides
            // clip length by this pitch.
            _voice.pitch = Random.Range(0.96f, 1.04f);
            // Start timers are randomised so NPCs spawned together do not speak or animate in
            // lockstep.
            _nextSmallTalk = Time.time + Random.Range(4f, 9f);
            _greetCooldown = Time.time + 1.5f;
            _nextIdleAnim = Time.time + Random.Range(20f, 60f);
            _lastPos = Home;
        }

        /// <summary>
        /// Rejects NaN and radii outside 4 cm to 1.2 m. For example, Sane(0.02f, 0.17f) returns
        /// 0.17.
        /// </summary>
        static float Sane(float v, float def) => (float.IsNaN(v) || v < 0.04f || v > 1.2f) ? def : v;

        /// <summary>
        /// Read the avatar's proportions (pelvis and chest height, the body ellipses)
        /// into torso rings used to keep the hands out of the body. Falls back to
        /// values scaled from the eye height when the avatar gives none.
        /// </summary>
        void ReadBodyShape()
        {
            // Cleared first so that a second call after an avatar change replaces the rings
            // instead of adding to them.
            _torso.Clear();
            float s = _eye / 1.65f;              // rig scale factor relative to the standard rig
            // The fallback proportions are the pelvis at 55% and the chest at 78% of eye height.
            // With a 1.65 m eye that gives about 0.91 m and 1.29 m.
            float pelvis = _eye * 0.55f;
            float chest = _eye * 0.78f;
            // fallbacks until/unless the avatar values are found
            float hipRX = 0.17f * s, hipRZ = 0.11f * s, hipNZ = 0.12f * s;
            float waistRX = 0.14f * s, waistRZ = 0.10f * s, waistNZ = 0.09f * s;
            float chestRX = 0.17f * s, chestRZ = 0.12f * s, chestNZ = 0.10f * s;

            try
            {
                var avatar = Rig.avatar;
                if (avatar != null)
                {
                    // Avatar heights are clamped into plausible bands. The chest is kept at least
                    // 10 cm above the pelvis and 10 cm below the eye.
                    pelvis = Mathf.Clamp(avatar.pelvisHeight, _eye * 0.35f, _eye * 0.70f);
                    chest = Mathf.Clamp(avatar.chestHeight, pelvis + 0.10f, _eye - 0.10f);
                    hipRX = Sane(avatar._hipsEllipseX, hipRX);
                    hipRZ = Sane(avatar._hipsEllipseZ, hipRZ);
                    hipNZ = Sane(avatar._hipsEllipseNegZ, hipNZ);
                    waistRX = Sane(avatar._waistEllipseX, waistRX);
                    waistRZ = Sane(avatar._waistEllipseZ, waistRZ);
                    waistNZ = Sane(avatar._waistEllipseNegZ, waistNZ);
                    chestRX = Sane(avatar._chestEllipseX, chestRX);
                    chestRZ = Sane(avatar._chestEllipseZ, chestRZ);
                    chestNZ = Sane(avatar._chestEllipseNegZ, chestNZ);
                    _headRX = Sane(avatar._headEllipseX, _headRX);
                    // The head depth takes the larger of the front and back extents, so the head
                    // ellipse is symmetric around the tracked head point.
                    _headRZ = Sane(Mathf.Max(avatar._headEllipseZ, avatar._headEllipseNegZ), _headRZ);
                }
            }
            catch { }

            // Torso rings, Y measured from the floor. The bottom sits just under the hips.
            _torso.Add(new Ring { Y = pelvis - 0.12f * s, X = hipRX, Z = hipRZ, NegZ = hipNZ });
            _torso.Add(new Ring { Y = pelvis,             X = hipRX, Z = hipRZ, NegZ = hipNZ });
            _torso.Add(new Ring { Y = (pelvis + chest) * 0.5f, X = waistRX, Z = waistRZ, NegZ = waistNZ });
            _torso.Add(new Ring { Y = chest,              X = chestRX, Z = chestRZ, NegZ = chestNZ });
            // The shoulder ring is 15% wider and 20% shallower than the chest.
            _torso.Add(new Ring { Y = _eye - 0.18f * s,   X = chestRX * 1.15f, Z = chestRZ * 0.8f, NegZ = chestNZ * 0.8f });
            if (Settings.DebugLog.Value)
                MelonLogger.Msg($"[Bot] {AvatarTitle} body: eye {_eye:0.00} pelvis {pelvis:0.00} chest {chest:0.00} chestX {chestRX:0.00} chestZ {chestRZ:0.00}/{chestNZ:0.00}");
        }

        /// <summary>
        /// Keep a hand target out of the body: pushed out of the torso silhouette
        /// interpolated between the rings, and out of the head ellipse.
        /// </summary>
        Vector3 KeepOutOfBody(Vector3 p, Vector3 headOffset)
        {
            const float hand = 0.075f;              // clearance for a hand, not only the fingertip
            // The torso centre follows the head's sideways offset fully and half of its forward
            // offset.
            float hx = headOffset.x, hz = headOffset.z * 0.5f;

            // torso silhouette: interpolate the rings and push out of the nearest side
            if (_torso.Count > 1 && p.y > _torso[0].Y && p.y < _torso[_torso.Count - 1].Y + 0.08f)
            {
                // Starts with the top ring, which is kept for points above the last ring height.
                var ring = _torso[_torso.Count - 1];
                for (int i = 0; i + 1 < _torso.Count; i++)
                {
                    if (p.y <= _torso[i + 1].Y)
                    {
                        // For example, with the pelvis ring at Y 0.91 (X 0.17) and the waist ring
                        // at 1.10 (X 0.14), a hand at Y 1.0 gets t ≈ 0.47 and X ≈ 0.156.
                        float t = Mathf.InverseLerp(_torso[i].Y, _torso[i + 1].Y, p.y);
                        ring = new Ring {
                            X = Mathf.Lerp(_torso[i].X, _torso[i + 1].X, t),
                            Z = Mathf.Lerp(_torso[i].Z, _torso[i + 1].Z, t),
                            NegZ = Mathf.Lerp(_torso[i].NegZ, _torso[i + 1].NegZ, t) };
                        break;
                    }
                }
                // The front radius is used when the point is ahead of the centre and the back
                // radius otherwise. Both get the hand clearance added.
                p = PushOutOfEllipse(p, hx, hz, ring.X + hand, (p.z >= hz ? ring.Z : ring.NegZ) + hand);
            }

            // head, around the tracked head point
            float headY = _eye + headOffset.y;
            // The head ellipse only applies within 14 cm of head height, with a 6 cm margin on
            // both radii.
            if (Mathf.Abs(p.y - headY) < 0.14f)
                p = PushOutOfEllipse(p, headOffset.x, headOffset.z, _headRX + 0.06f, _headRZ + 0.06f);

            return p;
        }

        static Vector3 PushOutOfEllipse(Vector3 p, float cx, float cz, float rx, float rz)
        {
            // d is the normalised ellipse distance, below 1 inside. Scaling the offset by
            // 1/sqrt(d) puts the point exactly on the boundary. With rx = rz = 0.2 and a point 0.1
            // ahead, d = 0.25 and k = 2, so it moves to 0.2.
            float dx = p.x - cx, dz = p.z - cz;
            float d = dx * dx / (rx * rx) + dz * dz / (rz * rz);
            if (d >= 1f) return p;
            if (d < 1e-6f) { p.z = cz + rz; return p; }            // dead centre: out the front
            float k = 1f / Mathf.Sqrt(d);
            p.x = cx + dx * k;
            p.z = cz + dz * k;
            return p;
        }

        /// <summary>
        /// Call this after the avatar loads or changes. It refreshes eye height, rebuilds the torso
        /// rings and forces a new jaw lookup.
        /// </summary>
        public void OnAvatarReady()
        {
            try
            {
                if (Rig.avatar != null && Rig.avatar.eyeHeight > 0.2f)
                    _eye = Rig.avatar.eyeHeight;
            }
            catch { }
            ReadBodyShape();
            _leftCorr = _rightCorr = Vector3.zero;
            _jawSearched = false;
            _jaw = null;
        }

        /// <summary>
        /// Order matters. Yaw goes onto vrRoot first so the pose is in the NPC's facing frame, then
        /// come the base pose, gesture blend, head look, nod, body clearance and ReapplyPose, and
        /// last the stick.
        /// </summary>
        public void OverrideTracking()
        {
            if (Rig == null || _headset == null) return;
            // dt is capped at 50 ms so a frame hitch does not make the smoothing jump.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);

            Rig.remapHeptaRig.inWeight = 1f;

            if (IsRemote)
            {
                RemoteTracking(dt);
                return;
            }

            _vrRoot.rotation = Quaternion.Euler(0, _yaw, 0);
            var body = new Body { Eye = _eye, S = _eye / 1.65f };
            var pose = BasePose(body);
            UpdateGesturePose(body, ref pose, dt);

            Quaternion headRot = Quaternion.identity;
            bool walking = _moveSpeed > 0.01f;
            if (_lookAt != null)
            {
                // The look target is brought into vrRoot space, then pitch is clamped to ±30° and
                // yaw to ±60°. DeltaAngle turns euler values such as 350° into -10° before
                // clamping.
                Vector3 local = Quaternion.Inverse(_vrRoot.rotation) * (_lookAt.Value - HeadPos);
                if (local.sqrMagnitude > 0.01f)
                {
                    var e = Quaternion.LookRotation(local.normalized, Vector3.up).eulerAngles;
                    headRot = Quaternion.Euler(Mathf.Clamp(Mathf.DeltaAngle(0, e.x), -30, 30),
                                               Mathf.Clamp(Mathf.DeltaAngle(0, e.y), -60, 60), 0);
                }
            }
            else if (!walking)
            {
                // The idle glance only applies when standing with no look target.
                headRot = Quaternion.Euler(0, _idleLookYaw, 0);
            }

            // Adds a 9° pitch wobble at 9 rad/s, scaled by _nod.
            if (_nod > 0.001f)
                pose.HeadEuler.x += Mathf.Sin(Time.time * 9f) * 9f * _nod;

            headRot *= Quaternion.Euler(pose.HeadEuler);
            _poseHeadPos = new Vector3(0, _eye, 0) + pose.HeadOffset;
            // Exponential smoothing. At 60 fps about 8% of the remaining turn is taken each frame,
            // independent of frame rate.
            _poseHeadRot = Quaternion.Slerp(_poseHeadRot, headRot, 1f - Mathf.Exp(-5f * dt));

            _leftCorr = _rightCorr = Vector3.zero;
            if (_torso.Count == 0) ReadBodyShape();      // avatar may have replaced the rig
            // Both hands are pushed out of the torso and head shapes before the pose is stored.
            pose.L = KeepOutOfBody(pose.L, pose.HeadOffset);
            pose.R = KeepOutOfBody(pose.R, pose.HeadOffset);

            _poseL = pose.L + _leftCorr;
            _poseR = pose.R + _rightCorr;
            _poseLR = pose.LR;
            _poseRR = pose.RR;

            ReapplyPose();

            // locomotion: the move direction relative to the headset's yaw goes on the left stick
            Vector2 stick = Vector2.zero;
            // The world move direction is rotated into the headset's frame by removing body yaw,
            // headset yaw and the learned steering offset, since the rig reads the stick relative
            // to the head.
            if (walking && !Dead)
            {
                float total = _yaw + _headset.localEulerAngles.y;
                var world = Quaternion.Euler(0, -(total + _steerOffset), 0) * _moveDir;
                stick = new Vector2(world.x, world.z);
                // Clamped to unit length so that _moveSpeed alone sets the stick strength.
                if (stick.sqrMagnitude > 1f) stick.Normalize();
                stick *= _moveSpeed;
            }
            _leftInput._thumbstickAxis = stick;
            // Only the left stick moves the rig. The right stick is held at zero so it does
            // nothing.
            _rightInput._thumbstickAxis = Vector2.zero;
        }

        /// <summary>
        /// Fold the gap between a hand target and where the physics hand actually is
        /// into a correction, capped at 30 cm. Large gaps only decay the correction.
        /// </summary>
        Vector3 CorrectHand(Vector3 corr, Vector3 target, Transform physHand, float dt)
        {
            // Returns the correction unchanged when there is no physics hand.
            if (physHand == null) return corr;
            Vector3 actual = _vrRoot.InverseTransformPoint(physHand.position);
            Vector3 err = target - actual;
            // Gaps over 60 cm are treated as unreliable, and the correction only decays by 2% per
            // call.
            if (err.magnitude > 0.6f) return corr * 0.98f;
            // The correction grows at err × rate × dt and is slower during gestures. For example,
            // a 10 cm gap at rate 3 and dt 0.02 adds 6 mm.
            float rate = GestureBusy ? 0.6f : 3f;
            corr += err * (rate * dt);
            return Vector3.ClampMagnitude(corr, 0.3f);
        }

        /// <summary>
        /// Write the last computed pose back onto the headset and controllers.
        /// </summary>
        public void ReapplyPose()
        {
            // OverrideTracking and RemoteTracking call this, and it is public so the stored pose
            // can be rewritten at other times too.
            if (_headset == null) return;
            _vrRoot.rotation = Quaternion.Euler(0, _yaw, 0);
            _headset.localPosition = _poseHeadPos;
            _headset.localRotation = _poseHeadRot;
            _leftCtrl.localPosition = _poseL;
            _rightCtrl.localPosition = _poseR;
            _leftCtrl.localRotation = _poseLR;
            _rightCtrl.localRotation = _poseRR;
        }

        Pose BasePose(Body b)
        {
            // Idle bob of 8 mm at 1.6 rad/s. While walking the hands swing fore and aft in
            // opposite phase, up to ±12 cm, reaching full swing at a move speed of 0.625.
            float bob = Mathf.Sin(Time.time * 1.6f) * 0.008f;
            float sway = _moveSpeed > 0.01f ? Mathf.Sin(Time.time * 6.5f) * 0.12f * Mathf.Clamp01(_moveSpeed * 1.6f) : 0f;
            return new Pose
            {
                L = new Vector3(-b.Side * 1.05f, b.Hip + 0.04f * b.S + bob, 0.17f * b.S + sway),
                R = new Vector3( b.Side * 1.05f, b.Hip + 0.04f * b.S + bob, 0.17f * b.S - sway),
                LR = Quaternion.Euler(50, -6, 0), RR = Quaternion.Euler(50, 6, 0)
            };
        }

        /// <summary>
        /// Each gesture returns an absolute pose for its elapsed time. The result is
        /// blended in, and back toward the base pose over a fraction of a second once
        /// the gesture ends.
        /// </summary>
        void UpdateGesturePose(Body b, ref Pose pose, float dt)
        {
            // Active only until _gestureUntil. After that the blend fades toward 0 and the stored
            // pose keeps the fade-out smooth.
            bool active = _gesture != null && Time.time < _gestureUntil;
            _gestureBlend = Mathf.MoveTowards(_gestureBlend, active ? 1f : 0f, dt / 0.35f);
            if (active)
            {
                var g = pose;
                // The gesture function gets a copy of the base pose and the elapsed time. If it
                // throws, g stays as the base pose.
                try { _gesture.Fn(Time.time - _gestureStart, b, ref g); }
                catch { }
                _lastGesturePose = g;
                _hasLastGesturePose = true;
            }
            else if (_gestureBlend <= 0f)
            {
                // The gesture is released only after it has fully faded out.
                _gesture = null;
                _hasLastGesturePose = false;
            }
            if (_hasLastGesturePose && _gestureBlend > 0f)
            {
                // SmoothStep eases the blend in and out instead of moving linearly.
                float w = Mathf.SmoothStep(0f, 1f, _gestureBlend);
                pose = Pose.Lerp(pose, _lastGesturePose, w);
            }
        }

        // ---- animations --------------------------------------------------
        public void PlayGesture(string name, float duration = -1f)
        {
            // Unknown names are ignored, and while surrendering only HandsUp can play.
            var g = Gestures.Get(name);
            if (g == null) return;
            if (_surrendering && name != "HandsUp") return;
            // Calling the same gesture again while it runs keeps its start time, so repeated calls
            // extend it instead of restarting it.
            if (!ReferenceEquals(_gesture, g) || Time.time > _gestureUntil)
                _gestureStart = Time.time;
            _gesture = g;
            _gestureUntil = Time.time + (duration > 0 ? duration : g.Duration);
        }
        bool GestureBusy => _gesture != null && Time.time < _gestureUntil;

        void TryIdleAnimation()
        {
            // When the NPC is busy, walking, talking or surrendering, the next try is pushed back
            // 3 s instead of a full random interval.
            if (Time.time < _nextIdleAnim) return;
            if (GestureBusy || _moveSpeed > 0.01f || IsTalking || _surrendering)
            { _nextIdleAnim = Time.time + 3f; return; }
            _nextIdleAnim = Time.time + Random.Range(Settings.IdleAnimMin.Value, Settings.IdleAnimMax.Value);
            var idles = Gestures.Idle;
            GestureDef pick = null;
            // Up to 20 random draws look for an idle not among the last 15 played. If none is
            // found, any idle is taken.
            for (int tries = 0; tries < 20 && pick == null; tries++)
            {
                var c = idles[Random.Range(0, idles.Count)];
                if (!_recentIdle.Contains(c.Name)) pick = c;
            }
            if (pick == null) pick = idles[Random.Range(0, idles.Count)];
            _recentIdle.Add(pick.Name);
            if (_recentIdle.Count > 15) _recentIdle.RemoveAt(0);
            if (Preset == NpcPreset.Pedestrian)      // pedestrians stand still for the gesture
                _waitUntil = Mathf.Max(_waitUntil, Time.time + pick.Duration + 0.5f);
            PlayGesture(pick.Name);
            if (Settings.DebugLog.Value) MelonLogger.Msg("[Anim] " + AvatarTitle + ": " + pick.Name);
        }

        // ---- brain -------------------------------------------------------
        public void Tick(Vector3 playerHead, bool playerHasGun, Vector3 gunFwd, Vector3 gunPos,
                         Vector3 leftHand, Vector3 rightHand)
        {
            // Copies return after RemoteTick, and dead NPCs only zero their movement, so
            // OverrideTracking sends no stick.
            if (!Ready || Rig == null) return;

            // Copies are driven by the snapshot, nothing here is allowed to act
            if (IsRemote) { RemoteTick(playerHead, leftHand, rightHand); return; }

            if (Dead)
            {
                _moveDir = Vector3.zero; _moveSpeed = 0f; _moveTarget = null;
                return;
            }

            Vector3 head = HeadPos;
            float dist = Vector3.Distance(head, playerHead);

            // The nod weight moves toward 1 while a shopkeeper talks and is not surrendering, at 3
            // units per second.
            _nod = Mathf.MoveTowards(_nod, IsTalking && Preset == NpcPreset.Shopkeeper && !_surrendering ? 1f : 0f, Time.deltaTime * 3f);

            // ---- touch: player's hands near the head, hip or pelvis ---------
            Vector3 hip = (head + _pelvis.position) * 0.5f;
            if (Time.time > _touchCooldown)
            {
                if (Near(leftHand, head, 0.32f) || Near(rightHand, head, 0.32f)
                 || Near(leftHand, hip, 0.30f)  || Near(rightHand, hip, 0.30f)
                 || Near(leftHand, _pelvis.position, 0.30f) || Near(rightHand, _pelvis.position, 0.30f))
                {
                    OnTouched();
                }
            }

            // ---- drawn weapon = instant surrender ---------------------------
            bool weaponAttack = false;
            // Within 14 m, a gun counts as aimed when the dot product exceeds 0.93, about 21.6°
            // off the line to the head. Any gun within 2.5 m also counts.
            if (playerHasGun && dist < 14f)
                weaponAttack = Vector3.Dot(gunFwd, (head - gunPos).normalized) > 0.93f || dist < 2.5f;
            if (weaponAttack)
            {
                // On the first aimed frame the NPC starts surrendering and interrupts with a fear
                // line. Later frames only push the deadline forward.
                if (!_surrendering) { _surrendering = true; _fearCooldown = Time.time + Random.Range(4f, 7f); Say(VoiceCategory.Fear, "gun", true); }
                _surrenderUntil = Time.time + 2.5f;
            }
            if (_surrendering && Time.time > _surrenderUntil)
            {
                // Surrender ends 2.5 s after the last aimed frame. Zeroing _gestureUntil drops
                // HandsUp, and the NPC pauses 1.5 s.
                _surrendering = false; _gestureUntil = 0f;
                _moveTarget = null; _waitUntil = Time.time + 1.5f;
            }
            // While surrender lasts, fear lines repeat every 5 to 8 s.
            if (_surrendering && Time.time > _fearCooldown)
            {
                _fearCooldown = Time.time + Random.Range(5f, 8f);
                Say(VoiceCategory.Fear, "still aimed at");
            }

            // ---- greeting: once per approach --------------------------------
            // The flag re-arms after GreetAgainMinutes out of range (0 = once per session).
            bool near = dist < Settings.GreetDistance.Value;
            // _awaySince marks when the player went beyond 15 m and resets whenever they come
            // back. With GreetAgainMinutes at 2, the greeting re-arms after 120 s away.
            if (dist > 15f) { if (_awaySince < 0) _awaySince = Time.time; }
            else _awaySince = -1f;
            if (_greeted && Settings.GreetAgainMinutes.Value > 0f
                && _awaySince > 0 && Time.time - _awaySince > Settings.GreetAgainMinutes.Value * 60f)
                _greeted = false;

            // A greeting also schedules the next small talk 5 to 9 s later, so the two do not
            // overlap.
            if (near && !_greeted && Time.time > _greetCooldown && !_surrendering)
            {
                _greeted = true;
                Say(VoiceCategory.Greeting, "walked up");
                PlayGesture("Wave"); _nextSmallTalk = Time.time + Random.Range(5f, 9f);
            }
            _playerWasNear = near;

            // ---- small talk ----
            if (dist < Settings.TalkDistance.Value && Time.time > _nextSmallTalk && !IsTalking && !_surrendering)
            {
                _nextSmallTalk = Time.time + Random.Range(Settings.SmallTalkMin.Value, Settings.SmallTalkMax.Value);
                Say(VoiceCategory.SmallTalk, "small talk");
            }

            // ---- talking gestures (when not walking or surrendering) ----
            if (IsTalking && !GestureBusy && !_surrendering && _moveSpeed < 0.01f)
                PlayGesture("Talk", 0.5f);
            else if (!IsTalking && _gesture != null && _gesture.Name == "Talk")
                _gestureUntil = 0f;

            TryIdleAnimation();

            // ---- locomotion: decide, then write moveDir for OverrideTracking ---
            _moveDir = Vector3.zero; _moveSpeed = 0f;

            // Priority runs surrender, then reacting or listening, then follow, stay, flee, chat
            // (only while the player is beyond talk distance), and finally preset behaviour.
            if (_surrendering)
            {
                Surrender(playerHead, dist);
            }
            else if (Time.time < _reactUntil || IsListening)
            {
                // hold still and face the speaker
                var face = _talkTarget ?? playerHead;
                FaceTowards(face, 4f);
                _lookAt = face;
            }
            else if (Time.time < _followUntil)
            {
                Follow(playerHead, dist);
            }
            else if (Time.time < _stayUntil)
            {
                _moveTarget = null;
                _lookAt = (dist < 7f) ? playerHead : null;
                if (dist < 5f) FaceTowards(playerHead, 2f);
            }
            else if (Time.time < _fleeUntil)
            {
                FollowPath();
            }
            else if (_chatPartner != null && dist > Settings.TalkDistance.Value)
            {
                UpdateChat();
            }
            else
            {
                // Reaching preset behaviour drops any chat partner, for example when the player
                // walks into talk range.
                _chatPartner = null;
                if (Preset == NpcPreset.Shopkeeper) ThinkShopkeeper(playerHead, dist);
                else ThinkPedestrian(playerHead, dist);
            }

            // ---- head look-at (works standing or walking) ----
            if (!IsListening && Time.time > _reactUntil)
                _talkTarget = null;    // done reacting: stop facing the last speaker
            if (_chatPartner == null && _talkTarget == null
                && dist < Settings.LookDistance.Value)
            {
                _lookAt = playerHead;
                if (_moveSpeed < 0.01f && !_surrendering)
                {
                    // The angle between the body's yaw and the flat direction to the player. When
                    // the player stands directly above the feet, forward is used instead.
                    float ang = Mathf.Abs(Mathf.DeltaAngle(_yaw, Quaternion.LookRotation(Flat(playerHead - Feet).sqrMagnitude > 0.01f
                                                                                         ? Flat(playerHead - Feet) : Vector3.forward).eulerAngles.y));
                    // turn once the player is well off to the side, with hysteresis so the
                    // turn does not stutter around the trigger angle
                    if (ang > 40f || _turningToPlayer)
                    {
                        // Turning starts beyond 40° and continues until within 5°.
                        _turningToPlayer = ang > 5f;
                        FaceTowards(playerHead, 2.5f);
                    }
                }
            }
            UpdateIdleLook();
            // Runs after locomotion is decided, so it compares this frame's wanted direction with
            // the pelvis velocity.
            CalibrateSteering();
        }

        static bool Near(Vector3 a, Vector3 b, float r) => (a - b).sqrMagnitude < r * r;

        // ---- conversation reactions -----------------------------------------

        /// <summary>
        /// True while the NPC is listening because you spoke or touched it.
        /// </summary>
        public bool IsListening => Time.time < _attentionUntil;

        /// <summary>
        /// The speaker is stored before the topic is checked. A topic with no matching Answer_
        /// category leaves the NPC otherwise unchanged.
        /// </summary>
        public void React(string topic, string saidText, Vector3? speaker = null)
        {
            if (Dead || !Ready) return;
            if (IsRemote) return;           // copies never act on their own

            _talkTarget = speaker;     // who to face while answering

            if (!System.Enum.TryParse<VoiceCategory>("Answer_" + topic, out var answer))
                return;

            // Each topic maps to one gesture, some picked 50/50 at random. Topics not listed get
            // no gesture.
            string gesture = topic == "Hello" ? "Wave"
                : topic == "HowAreYou" ? (Random.value < 0.5f ? "ThumbsUp" : "Shrug")
                : topic == "Insult" ? "Angry"
                : topic == "Sad" ? "Comfort"
                : topic == "Goodbye" ? (Random.value < 0.5f ? "Wave" : "Wave2")
                : topic == "Thanks" ? "Bow"
                : topic == "Compliment" ? "RubNeck"
                : topic == "Joke" ? "Laugh"
                : topic == "Name" ? "PointSelf"
                : topic == "Sorry" ? "NodYes"
                : topic == "Order" ? "NodYes"
                : topic == "Price" ? "PalmUp"
                : topic == "Help" ? "PointFar"
                : topic == "Dance" ? (Random.value < 0.5f ? "Dance" : "Salsa")
                : topic == "Love" ? "Heart"
                : topic == "Hungry" ? "PatBelly"
                : topic == "FollowMe" ? "NodYes"
                : topic == "Stay" ? "PalmUp" : null;

            // HandsUp starts or renews a 5 s surrender even when the NPC is already surrendering,
            // falling back to a fear line if there is no answer line.
            if (topic == "HandsUp")
            {
                _surrendering = true;
                _surrenderUntil = Time.time + 5f;
                _fearCooldown = Time.time + 5f;
                if (!Say(answer, "you said: " + saidText, true))
                    Say(VoiceCategory.Fear, "you said: " + saidText, true);
                return;
            }

            if (_surrendering) return;

            // Follow and Stay last 90 s and cancel each other. Goodbye ends following.
            if (topic == "FollowMe")
            {
                _followUntil = Time.time + 90f;
                _stayUntil = 0f;
            }
            if (topic == "Stay")
            {
                _stayUntil = Time.time + 90f;
                _followUntil = 0f;
                _moveTarget = null;
                _path.Clear();
            }
            if (topic == "Goodbye")
                _followUntil = 0f;

            var gestureDef = gesture != null ? Gestures.Get(gesture) : null;
            // The hold time is the gesture's duration, or 2 s without one, and is lengthened to
            // the clip length when a line plays.
            float dur = gestureDef != null ? gestureDef.Duration : 2f;
            if (gesture != null) PlayGesture(gesture);

            bool said = Say(answer, "you said: " + saidText, true);
            if (said && _currentLine?.Clip != null)
                dur = Mathf.Max(dur, _currentLine.Clip.length);

            // For example, a 2 s gesture with a 3.1 s clip holds the NPC for 3.4 s, and it keeps
            // listening for at least 3 s more.
            _reactUntil = Time.time + dur + 0.3f;
            _attentionUntil = Mathf.Max(_attentionUntil, _reactUntil + 3f);
            _moveTarget = null;

            _path.Clear();
            // Pedestrians wait a further second after reacting before wandering on.
            if (Preset == NpcPreset.Pedestrian)
                _waitUntil = Mathf.Max(_waitUntil, _reactUntil + 1f);
            _nextSmallTalk = Time.time + dur + Random.Range(6f, 10f);
            // Greetings are suppressed for 10 s after a reaction.
            _greetCooldown = Mathf.Max(_greetCooldown, Time.time + 10f);
        }

        // ---- follow the player -------------------------------------------

        void Follow(Vector3 playerHead, float dist)
        {
            // Beyond 3 m the NPC walks to the ground under the player, faster beyond 7 m,
            // repathing every second. Inside 2.2 m it stops. In between it keeps its current
            // route, which stops it from stopping and starting.
            _lookAt = playerHead;
            if (dist > 3f)
            {
                GoTo(GroundBelow(playerHead), dist > 7f ? 0.9f : 0.55f, 1f);
                FollowPath();
            }
            else if (dist < 2.2f)
            {
                // too close: stop and just face the player
                _moveTarget = null; _path.Clear();
                FaceTowards(playerHead, 3f);
            }
            else FollowPath();
            // shopkeepers take their spot with them
            if (Preset == NpcPreset.Shopkeeper) Home = Feet;
        }

        // ---- surrender ----------------------------------------------------

        void Surrender(Vector3 playerHead, float dist)
        {
            // Renewed each frame, so HandsUp stays up for the whole surrender.
            PlayGesture("HandsUp", 0.6f);
            _lookAt = playerHead;
            _moveTarget = null; _path.Clear();
            FaceTowards(playerHead, 5f);
            // back away only if nothing is behind, and not far
            Vector3 away = Flat(Feet - playerHead);
            // When the player is straight above, the NPC backs away opposite its facing direction
            // instead.
            if (away.sqrMagnitude < 0.001f) away = -Flat(Quaternion.Euler(0, _yaw, 0) * Vector3.forward);
            away.Normalize();
            // Backing away only happens when a 0.9 m ray from the pelvis in the away direction
            // hits nothing.
            bool floorBehind = !Physics.Raycast(_pelvis.position, away, 0.9f, -1, QueryTriggerInteraction.Ignore);
            bool tooFar = dist > 9f;
            // A shopkeeper backs away at most 2.5 m from its home spot.
            bool farFromHome = Preset == NpcPreset.Shopkeeper && Flat(Feet - Home).magnitude > 2.5f;
            if (floorBehind && !tooFar && !farFromHome)
            {
                _moveDir = away;
                _moveSpeed = 0.28f;
            }
        }

        // ---- shopkeeper ---------------------------------------------------

        void ThinkShopkeeper(Vector3 playerHead, float dist)
        {
            // The two thresholds give hysteresis. A shopkeeper starts walking home beyond 1.3 m
            // and, once walking, keeps going until within 0.6 m.
            if (Flat(Feet - Home).magnitude > (_moveTarget.HasValue ? 0.6f : 1.3f))
            {
                GoTo(Home, 0.4f);
                FollowPath();
                return;
            }
            _moveTarget = null;
            if (dist < 7f)
            {
                FaceTowards(playerHead, 3f);
                _lookAt = playerHead;
                // Between greet distance plus 0.5 m and 7 m, an idle shopkeeper beckons every 12
                // to 20 s.
                if (dist > Settings.GreetDistance.Value + 0.5f && Time.time > _nextBeckon && !IsTalking && !GestureBusy)
                {
                    _nextBeckon = Time.time + Random.Range(12f, 20f);
                    PlayGesture("Beckon");
                }
            }
            else _lookAt = null;
        }

        // ---- pedestrian ---------------------------------------------------

        void ThinkPedestrian(Vector3 playerHead, float dist)
        {
            _lookAt = dist < 5f ? playerHead : null;
            if (dist < 6f && dist > Settings.GreetDistance.Value
                && Time.time > _nextPassWave && !GestureBusy && Time.time > _greetCooldown)
            {
                _nextPassWave = Time.time + Random.Range(25f, 45f);
                if (Random.value < 0.5f) PlayGesture(Random.value < 0.5f ? "Wave" : "Wave2", 1.8f);
            }

            // A new target is only chosen when idle, past the wait, and when Sidewalk.TryTakeTurn
            // allows it.
            if (_moveTarget == null && Time.time > _waitUntil && Sidewalk.TryTakeTurn())
            {
                // occasionally head for a wander point instead of just wandering
                Vector3? t = null;
                var poi = WanderPoints.GetRandom();
                // There is a 35% chance of a wander point when one exists. Otherwise the target
                // comes from the sidewalk chooser or a navmesh point 5 to 18 m away.
                if (poi != null && Random.value < 0.35f) t = poi;
                else t = Settings.AvoidRoads.Value ? Sidewalk.ChooseTarget(Feet, _yaw)
                                      : RandomNavPoint(Feet, 18f, 5f);
                // When no target is found, the pedestrian retries after 2 s.
                if (t != null) GoTo(t.Value, 0.45f);
                else _waitUntil = Time.time + 2f;
            }
            if (_moveTarget == null && dist < 4f) FaceTowards(playerHead, 2f);
            FollowPath();
        }

        /// <summary>
        /// The speed is updated on every call, even when the existing route is kept.
        /// </summary>
        void GoTo(Vector3 target, float speed, float repathEvery = 4f)
        {
            _speed = speed;
            // keep the route while still heading to the same place until the repath time
            if (_moveTarget != null && (_moveTarget.Value - target).magnitude < 0.5f && Time.time < _nextRepath)
                return;
            _moveTarget = target;
            _nextRepath = Time.time + repathEvery;
            _path.Clear(); _pathIndex = 0;
            _cornerBestDist = float.MaxValue; _cornerProgressTime = Time.time;
            _stuckTimer = 0f;

            bool ok = false;
            try
            {
                var path = new UnityEngine.AI.NavMeshPath();
                Vector3 start = Feet, end = target;
                // Start and end are snapped onto the navmesh within 2 m and 3 m, and kept as they
                // are if nothing is found.
                if (UnityEngine.AI.NavMesh.SamplePosition(start, out var sh, 2f, UnityEngine.AI.NavMesh.AllAreas)) start = sh.position;
                if (UnityEngine.AI.NavMesh.SamplePosition(end, out var eh, 3f, UnityEngine.AI.NavMesh.AllAreas)) end = eh.position;
                ok = UnityEngine.AI.NavMesh.CalculatePath(start, end, UnityEngine.AI.NavMesh.AllAreas, path)
                     && path.status != UnityEngine.AI.NavMeshPathStatus.PathInvalid;
                if (ok)
                {
                    var c = path.corners;
                    for (int i = 0; i < c.Length; i++)
                    {
                        // The first corner is skipped when within 1 m of the feet, so the NPC does
                        // not turn back to where it stands.
                        if (i == 0 && Flat(c[i] - Feet).magnitude < 1f) continue;  // already there
                        _path.Add(c[i]);
                    }
                }
            }
            catch { ok = false; }
            // If pathing fails or leaves no corners, the route is a straight line to the target.
            if (!ok || _path.Count == 0) _path.Add(target);
        }

        void FollowPath()
        {
            if (_moveTarget == null || Time.time < _waitUntil) return;
            Vector3 p = Feet;

            // the final waypoint has a tighter arrival radius than the corners
            bool last = _pathIndex >= _path.Count - 1;
            float closeEnough = last ? 0.7f : 1f;
            while (_pathIndex < _path.Count && Flat(_path[_pathIndex] - p).magnitude < closeEnough)
            { _pathIndex++; _cornerBestDist = float.MaxValue; _cornerProgressTime = Time.time;
              last = _pathIndex >= _path.Count - 1; closeEnough = last ? 0.7f : 1f; }
            if (_pathIndex >= _path.Count) { Arrived(); return; }

            Vector3 to = Flat(_path[_pathIndex] - p);
            float corner = to.magnitude;
            // Progress counts only when the distance improves by 15 cm. After 2.5 s without
            // progress the corner is skipped.
            if (corner < _cornerBestDist - 0.15f)    // closer to the corner than ever: real progress
            { _cornerBestDist = corner; _cornerProgressTime = Time.time; }
            else if (Time.time - _cornerProgressTime > 2.5f)
            { _pathIndex++; _cornerBestDist = float.MaxValue; _cornerProgressTime = Time.time;
              // After skipping a corner the NPC stands still for that frame and steers toward the
              // next corner on the following one.
              if (_pathIndex >= _path.Count) { Arrived(); return; } return; }
            to /= Mathf.Max(corner, 0.001f);
            _moveDir = to;
            // Within 2 m of the final point the speed ramps down toward 0.2. For example, 1 m away
            // at speed 0.45 gives 0.325.
            _moveSpeed = last ? Mathf.Lerp(0.2f, _speed, Mathf.Clamp01(corner / 2f)) : _speed;

            float desired = Quaternion.LookRotation(to).eulerAngles.y;
            // The body turns toward the corner at up to 180° per second.
            _yaw = Mathf.MoveTowardsAngle(_yaw, desired, 180f * Time.deltaTime);

            float moved = Flat(p - _lastPos).magnitude;
            _lastPos = p;
            // Moving slower than 0.15 m/s adds to the stuck timer, and moving faster drains it.
            if (moved < 0.15f * Time.deltaTime) _stuckTimer += Time.deltaTime;
            else _stuckTimer = Mathf.Max(0f, _stuckTimer - Time.deltaTime);
            // After 0.8 s stuck the pelvis gets a push along the route. After 4 s the route is
            // dropped and the NPC waits 1 s.
            if (_stuckTimer > 0.8f && _pelvis != null)
                _pelvis.AddForce(to * 8f * _moveSpeed, ForceMode.Acceleration);
            if (_stuckTimer > 4f)
            {
                _stuckTimer = 0f; _moveTarget = null; _path.Clear();
                _waitUntil = Time.time + 1f;
            }
        }

        void Arrived()
        {
            _moveTarget = null; _path.Clear();
            _moveDir = Vector3.zero; _moveSpeed = 0f;
            // Pedestrians pause 3 to 10 s at each destination.
            if (Preset == NpcPreset.Pedestrian)
                _waitUntil = Time.time + Random.Range(3f, 10f);
        }

        /// <summary>
        /// Learn a steering offset from the pelvis' real heading versus the wanted
        /// move direction, and relax it back to zero when not walking.
        /// </summary>
        void CalibrateSteering()
        {
            if (_pelvis == null) return;
            Vector3 vel = Flat(_pelvis.velocity);
            if (_moveSpeed > 0.25f && vel.magnitude > 0.5f && _moveDir.sqrMagnitude > 0.5f)
            {
                // When the body drifts to the right of the wanted direction the error is positive.
                // That grows the offset, and OverrideTracking then rotates the stick further left.
                // For example, a 10° drift adds 8° per second.
                float err = Vector3.SignedAngle(_moveDir, vel.normalized, Vector3.up);
                // Errors of 100° or more are ignored. When not walking, the offset relaxes toward
                // zero at 2° per second.
                if (Mathf.Abs(err) < 100f)
                    _steerOffset = Mathf.Clamp(_steerOffset + err * 0.8f * Time.deltaTime, -60f, 60f);
            }
            else _steerOffset = Mathf.MoveTowards(_steerOffset, 0f, 2f * Time.deltaTime);
        }

        void UpdateIdleLook()
        {
            if (Time.time > _nextIdleLook)
            {
                _nextIdleLook = Time.time + Random.Range(2.5f, 6f);
                // Picks a new glance every 2.5 to 6 s, looking straight ahead 40% of the time and
                // otherwise up to 45° to either side.
                _idleLookYaw = Random.value < 0.4f ? 0f : Random.Range(-45f, 45f);
            }
        }

        void FaceTowards(Vector3 pos, float speed)
        {
            Vector3 to = Flat(pos - Feet);
            if (to.sqrMagnitude < 0.01f) return;
            float desired = Quaternion.LookRotation(to.normalized).eulerAngles.y;
            // Turn rate is speed × 60° per second. For example, speed 3 turns at 180° per second.
            _yaw = Mathf.MoveTowardsAngle(_yaw, desired, speed * 60f * Time.deltaTime);
        }

        void Flee(Vector3 from, float seconds)
        {
            _fleeUntil = Time.time + seconds;
            // Heads 14 m directly away from the source, or in a random flat direction when
            // standing on it. The target is snapped to a navmesh point within 4 m if one is found.
            Vector3 dir = Flat(Feet - from);
            if (dir.sqrMagnitude < 0.01f) dir = Random.insideUnitSphere;
            dir.y = 0;
            Vector3 far = Feet + dir.normalized * 14f;
            GoTo(RandomNavPoint(far, 4f) ?? far, 1f);
            // Clearing the wait lets the flee route start at once, even mid-pause.
            _waitUntil = 0f;
        }

        static Vector3? RandomNavPoint(Vector3 around, float radius, float minDist = 0f)
        {
            // Ten random tries inside the radius, with points closer than minDist pushed out to
            // it. The first point near the navmesh within 3 m wins.
            for (int i = 0; i < 10; i++)
            {
                var c = Random.insideUnitCircle * radius;
                if (c.magnitude < minDist) c = c.normalized * minDist;
                var p = around + new Vector3(c.x, 0, c.y);
                try
                {
                    if (UnityEngine.AI.NavMesh.SamplePosition(p, out var h, 3f, UnityEngine.AI.NavMesh.AllAreas))
                        return h.position;
                }
                catch { }
            }
            // fall back toward the requested ring, grounded
            var j = Random.insideUnitCircle.normalized * Mathf.Clamp(radius * 0.4f, minDist, 8f);
            return GroundBelow(around + new Vector3(j.x, 1.5f, j.y));
        }

        static Vector3 GroundBelow(Vector3 p)
        {
            // Casts from 0.5 m above down to 6 m, and returns the input point unchanged when
            // nothing is hit.
            if (Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, out var hit, 6f, -1, QueryTriggerInteraction.Ignore))
                return hit.point;
            return p;
        }

        static Vector3 Flat(Vector3 v) { v.y = 0; return v; }

        // ---- reactions ----------------------------------------------------

        /// <summary>
        /// Hit by the game. A copy reports the hit to the owner instead of applying it.
        /// </summary>
        public void OnAttacked(Il2CppSLZ.Marrow.Combat.Attack attack)
        {
            // A near-zero origin is replaced by the local player's head, so fleeing has a
            // direction.
            var origin = attack.origin;
            if (origin.sqrMagnitude < 0.01f && BoneLib.Player.Head != null)
                origin = BoneLib.Player.Head.position;          // melee sometimes reports no origin

            if (IsRemote)
            {
                // A copy sends the hit to the owner and changes nothing locally.
                Net.SendDamage(this, attack.damage, (byte)attack.attackType, origin);
                return;
            }

            ApplyDamage(attack.damage, (byte)attack.attackType, origin);
        }

        /// <summary>
        /// Health loss, pain voice and fleeing for a hit.
        /// </summary>
        public void ApplyDamage(float rawDamage, byte attackType, Vector3 origin)
        {
            if (Dead || IsRemote) return;

            // Damage is scaled by max health and toughness. For example, 30 damage with max health
            // 100 and toughness 1 costs 0.3 health.
            float norm = Mathf.Max(0, rawDamage) / _maxRigHealth / Mathf.Max(0.1f, Settings.Toughness.Value);
            Health -= norm;

            MelonLogger.Msg($"[Bot] {AvatarTitle} hit: type {attackType} dmg {rawDamage:0.00} -> health {Mathf.Max(0, Health) * 100f:0}%");

            if (Health <= 0) { Die(); return; }    // Die announces death itself

            // A hit over 0.2 health, or of attack type 1, counts as a blow. It tries a Hurt line
            // first and falls back to Pain.
            bool blow = norm > 0.2f || attackType == 1;
            // Pain lines come at most every 0.6 s, except that blows always get one.
            if (Time.time > _painCooldown || blow)
            {
                _painCooldown = Time.time + 0.6f;
                if (!(blow && Say(VoiceCategory.Hurt, "big hit", true)))
                    Say(VoiceCategory.Pain, "hit", true);
            }
            // Pedestrians flee for 6 s away from the hit origin unless surrendering.
            if (Preset == NpcPreset.Pedestrian && !_surrendering) Flee(origin, 6f);
        }

        public void Die()
        {
            // Repeated calls do nothing. Clearing the gesture state drops the pose straight back
            // to base.
            if (Dead) return;
            Dead = true;
            Health = 0f;
            _surrendering = false; _gesture = null; _gestureBlend = 0f; _hasLastGesturePose = false;
            MelonLogger.Msg("[Bot] " + AvatarTitle + " died");
            _moveTarget = null; _moveDir = Vector3.zero; _moveSpeed = 0f;
            try { _leftInput._thumbstickAxis = Vector2.zero; } catch { }
            Say(VoiceCategory.Death, "death", true);

            // physics death: the rig shuts down into a ragdoll
            try
            {
                Rig.physicsRig.ShutdownRig();
                Rig.physicsRig.RagdollRig();
            }
            catch (Exception e) { MelonLogger.Warning("[Bot] ragdoll: " + e.Message); }
        }

        /// <summary>Death on a copy: stop walking and ragdoll, without voice or log.</summary>
        void DieLocal()
        {
            // Used when the owner's snapshot reports death. It ragdolls with no voice or log.
            Dead = true; Health = 0f;
            try { _leftInput._thumbstickAxis = Vector2.zero; } catch { }
            try { Rig.physicsRig.ShutdownRig(); Rig.physicsRig.RagdollRig(); } catch { }
        }

        public void Revive()
        {
            // Only acts on a dead NPC with a rig. ApplyNetPose also calls it when the owner
            // reports the NPC alive again.
            if (!Dead || Rig == null) return;
            try
            {
                Rig.physicsRig.TurnOnRig();
                Rig.physicsRig.UnRagdollRig();
            }
            catch (Exception e) { MelonLogger.Warning("[Bot] revive: " + e.Message); }
            Dead = false; Health = 1f;
            _moveTarget = null; _fleeUntil = 0f;
            _leftCorr = _rightCorr = Vector3.zero;
            MelonLogger.Msg("[Bot] " + AvatarTitle + " revived");
        }

        public void OnTouched() => OnTouched(null);

        /// <summary>
        /// You touched it: it listens to you for a while, greets you the first time or
        /// nods. On a copy the touch is sent to the owner instead, rate-limited.
        /// </summary>
        public void OnTouched(Vector3? toucherHead)
        {
            // The cooldown is set before the copy check, so it throttles touch tests on copies
            // too.
            _touchCooldown = Time.time + 1.5f;     // throttle the touch test everywhere
            if (IsRemote)
            {
                if (Time.time > _remoteTouchSent)
                {
                    _remoteTouchSent = Time.time + 2f;
                    // Sends the local player's head position, or the NPC's own head when there is
                    // no player.
                    Net.SendTouched(this, BoneLib.Player.Head != null ? BoneLib.Player.Head.position : HeadPos);
                }
                return;
            }
            if (Dead || !Ready || _surrendering) return;
            if (toucherHead != null) _talkTarget = toucherHead;   // face whoever touched
            bool wasListening = IsListening;
            // Each touch renews listening for ListenSeconds. A first touch greets, and later
            // touches nod only when listening had lapsed.
            _attentionUntil = Time.time + Settings.ListenSeconds.Value;
            if (Settings.DebugLog.Value) if (!wasListening) MelonLogger.Msg("[Bot] " + AvatarTitle + " is listening to you");
            if (!_greeted) { _greeted = true; Say(VoiceCategory.Greeting, "touched", true); PlayGesture("Wave", 1.8f); }
            else if (!wasListening)
            { if (!GestureBusy) PlayGesture("NodYes", 1.2f); }
        }

        public void TeleportTo(Vector3 p)
        {
            if (Rig == null) return;
            // After the teleport, cached route, last position and hand corrections are reset so
            // nothing acts on stale data. A shopkeeper's home moves with it.
            try { Rig.Teleport(p, true); } catch { }
            _moveTarget = null; _path.Clear(); _lastPos = p;
            _leftCorr = _rightCorr = Vector3.zero;
            if (Preset == NpcPreset.Shopkeeper) Home = p;
        }

        // ---- conversations with each other --------------------------------

        public static void TryConversations(List<BotNpc> bots, Vector3 playerHead)
        {
            // Pairs are scanned in list order. At most one chat starts per call, and the scan
            // stops if the first speaker has no line.
            for (int i = 0; i < bots.Count; i++)
            {
                var a = bots[i];
                if (!a.CanChat(playerHead)) continue;
                for (int j = i + 1; j < bots.Count; j++)
                {
                    var b = bots[j];
                    if (!b.CanChat(playerHead)) continue;
                    if (Vector3.Distance(a.HeadPos, b.HeadPos) > 3.5f) continue;
                    if (!a.Say(VoiceCategory.SmallTalk, "chat with " + b.AvatarTitle)) return;
                    // The partner replies after the first clip plus 0.4 s, or 2.4 s when there is
                    // no clip length.
                    float dur = a._currentLine?.Clip != null ? a._currentLine.Clip.length : 2f;
                    a.StartChat(b, 0f);
                    b.StartChat(a, dur + 0.4f);
                    return;
                }
            }
        }

        bool CanChat(Vector3 playerHead)
        {
            // A chat needs an idle, living, local NPC that is not surrendering, fleeing or
            // walking, with the player out of talk range.
            return Ready && !Dead && !IsRemote && Rig != null && !_surrendering
                && Time.time > _nextChat && !IsTalking && _moveTarget == null
                && Time.time > _fleeUntil
                && Vector3.Distance(HeadPos, playerHead) > Settings.TalkDistance.Value;
        }

        void StartChat(BotNpc partner, float replyDelay)
        {
            _chatPartner = partner;
            // A chat lasts at most 12 s, holds the NPC in place for at least 8 s and blocks new
            // chats for 14 to 30 s. A reply delay of 0 means this NPC does not reply.
            _chatUntil = Time.time + 12f;
            _nextChat = Time.time + Random.Range(14f, 30f);
            _replyAt = replyDelay > 0 ? Time.time + replyDelay : -1f;
            _waitUntil = Mathf.Max(_waitUntil, Time.time + 8f);
        }

        void UpdateChat()
        {
            if (_chatPartner == null) return;
            // The chat ends when time runs out or the partner is gone or dead.
            if (Time.time > _chatUntil || _chatPartner.Rig == null || _chatPartner.Dead)
            { _chatPartner = null; return; }
            FaceTowards(_chatPartner.HeadPos, 3f);
            _lookAt = _chatPartner.HeadPos;
            // the reply line, timed to after the first has ended
            if (_replyAt > 0 && Time.time >= _replyAt)
            {
                _replyAt = -1f;
                Say(VoiceCategory.SmallTalk, "reply to " + _chatPartner.AvatarTitle);
            }
        }

        float _replyAt = -1f;
        float _awaySince = -1f;

        /// <param name="interrupt">speak now even if a line is already playing</param>
        public bool Say(VoiceCategory cat, string reason, bool interrupt = false)
        {
            // Returns false when nothing plays, which callers use to pick a fallback category.
            if (_voice == null || IsRemote) return false;      // copies only replay, never choose
            if (IsTalking && !interrupt) return false;
            // Without interrupt a line waits for the current clip and the LineGap after it.
            // Interrupting lines skip both checks.
            if (!interrupt && Time.time < _lastLineEnd + Settings.LineGap.Value) return false;

            var line = VoiceLibrary.GetRandomFor(AvatarBarcode, AvatarTitle, cat, _lastLine);
            if (line == null)
            {
                if (Settings.DebugLog.Value) MelonLogger.Msg($"[Voice] {AvatarTitle}: no {cat} lines ({reason})");
                return false;
            }
            _voice.Stop();
            _voice.clip = line.Clip;
            _voice.volume = Settings.VoiceVolume.Value;
            _voice.Play();
            _lastLine = line; _currentLine = line;
            _lineStart = Time.time;
            // The end time is adjusted for pitch. A 2.0 s clip at pitch 1.04 ends about 1.92 s
            // later, and 2 s is assumed when there is no clip.
            _lastLineEnd = Time.time + (line.Clip != null ? line.Clip.length / Mathf.Max(0.5f, _voice.pitch) : 2f);
            // Every chosen line goes to Net so copies can replay it through PlayLine.
            Net.OnLocalSay(this, cat, line);

            if (Settings.DebugLog.Value) MelonLogger.Msg($"[Voice] {AvatarTitle}: {cat} '{line.Name}' ({reason})");
            return true;
        }

        public float MouthOpen()
        {
            if (_currentLine?.Envelope == null || !IsTalking) return 0;
            float elapsed = Time.time - _lineStart;
            // The envelope holds one value per EnvelopeStep seconds, indexed by elapsed time.
            // Times before the start or past the end give 0.
            int i = (int)(elapsed / VoiceLine.EnvelopeStep);
            if (i < 0 || i >= _currentLine.Envelope.Length) return 0;
            return _currentLine.Envelope[i];
        }

        /// <summary>
        /// Open the jaw bone by the given amount. Does nothing when the avatar has no jaw bone.
        /// </summary>
        public void ApplyJaw(float open)
        {
            // The lookup runs once. The rest rotation is kept so each call sets an absolute angle,
            // up to 22° at open = 1.
            if (!_jawSearched)
            {
                _jawSearched = true;
                try { _jaw = Rig.avatar.animator.GetBoneTransform(HumanBodyBones.Jaw); } catch { }
                if (_jaw != null) _jawRest = _jaw.localRotation;
            }
            if (_jaw != null)
                _jaw.localRotation = _jawRest * Quaternion.AngleAxis(open * 22f, Vector3.right);
        }

        // =================================================================
        // Multiplayer replication: the owner's NPC runs the full brain above,
        // copies only replay a snapshot.
        // =================================================================

        public void WriteNetPose(float[] f) // 28 floats
        {
            // Snapshot layout: 0–2 pelvis, 3 yaw, 4–6 head position, 7–10 head rotation, 11–13
            // left hand, 14–17 left rotation, 18–20 right hand, 21–24 right rotation, 25–26 stick,
            // 27 floor height. ApplyNetPose, RemoteTracking and RemoteTick read these same
            // indices.
            var p = _pelvis != null ? _pelvis.position : HeadPos;
            int i = 0;
            f[i++] = p.x; f[i++] = p.y; f[i++] = p.z; f[i++] = _yaw;
            f[i++] = _poseHeadPos.x; f[i++] = _poseHeadPos.y; f[i++] = _poseHeadPos.z;
            f[i++] = _poseHeadRot.x; f[i++] = _poseHeadRot.y; f[i++] = _poseHeadRot.z; f[i++] = _poseHeadRot.w;
            f[i++] = _poseL.x; f[i++] = _poseL.y; f[i++] = _poseL.z;
            f[i++] = _poseLR.x; f[i++] = _poseLR.y; f[i++] = _poseLR.z; f[i++] = _poseLR.w;
            f[i++] = _poseR.x; f[i++] = _poseR.y; f[i++] = _poseR.z;
            f[i++] = _poseRR.x; f[i++] = _poseRR.y; f[i++] = _poseRR.z; f[i++] = _poseRR.w;
            // the stick we command, so copies walk the same way
            var ax = _leftInput != null ? _leftInput._thumbstickAxis : Vector2.zero;
            f[i++] = ax.x;
            f[i++] = ax.y;
            // floor height, used when a copy has to teleport
            f[i++] = Feet.y;
        }

        // ---- copies: drive this Rig with snapshots --------------------------

        float[] _net = new float[NetPose.FloatCount];
        /// <summary>
        /// Copy-side snapshot state. Tracking and position following stay idle until the first
        /// snapshot sets _hasNet.
        /// </summary>
        bool _hasNet;
        Vector3 _netPelvis;
        float _netYaw;
        Vector2 _netStick;

        public void ApplyNetPose(float[] f, bool dead)
        {
            // Short arrays are ignored. The floats are copied, so the caller may reuse its buffer.
            if (f == null || f.Length < NetPose.FloatCount) return;
            System.Array.Copy(f, _net, NetPose.FloatCount);
            _netPelvis = new Vector3(f[0], f[1], f[2]);
            _netYaw = f[3];
            _netStick = new Vector2(f[25], f[26]);
            _hasNet = true;
            // Death and revival follow the owner's flag, switching locally only when the state
            // differs.
            if (dead && !Dead) DieLocal();
            else if (!dead && Dead) Revive();
        }

        /// <summary>
        /// Quaternions are renormalised after transport. A near-zero one becomes identity.
        /// </summary>
        static Quaternion Q(float[] f, int i)
        {
            var q = new Quaternion(f[i], f[i + 1], f[i + 2], f[i + 3]);
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return m > 1e-4f ? new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m) : Quaternion.identity;
        }

        /// <summary>
        /// Glide the tracking pose of a copy toward the last snapshot and feed it the
        /// owner's stick input.
        /// </summary>
        void RemoteTracking(float dt)
        {
            // Until a snapshot arrives, the last local pose is simply held.
            if (!_hasNet) { ReapplyPose(); return; }

            // Smoothing factor independent of frame rate, about 0.22 per frame at 60 fps.
            float k = 1f - Mathf.Exp(-15f * dt);
            _yaw = Mathf.LerpAngle(_yaw, _netYaw, k);
            _poseHeadPos = Vector3.Lerp(_poseHeadPos, new Vector3(_net[4], _net[5], _net[6]), k);
            _poseHeadRot = Quaternion.Slerp(_poseHeadRot, Q(_net, 7), k);
            _poseL = Vector3.Lerp(_poseL, new Vector3(_net[11], _net[12], _net[13]), k);
            _poseLR = Quaternion.Slerp(_poseLR, Q(_net, 14), k);
            _poseR = Vector3.Lerp(_poseR, new Vector3(_net[18], _net[19], _net[20]), k);
            _poseRR = Quaternion.Slerp(_poseRR, Q(_net, 21), k);
            ReapplyPose();

            // Dead copies stop walking
            _leftInput._thumbstickAxis = Dead ? Vector2.zero : _netStick;
            _rightInput._thumbstickAxis = Vector2.zero;
        }

        /// <summary>
        /// Position loop on the pelvis: a far gap teleports, anything else is chased
        /// with a force. Touches on a copy are reported through OnTouched.
        /// </summary>
        void RemoteTick(Vector3 playerHead, Vector3 leftHand, Vector3 rightHand)
        {
            if (!_hasNet || _pelvis == null) return;

            Vector3 err = _netPelvis - _pelvis.position;
            // A gap over 3 m teleports a living copy onto the snapshot's floor height (index 27).
            if (err.magnitude > 3.0f && !Dead)       // dead copies are ragdolls, never teleported
            {
                try { Rig.Teleport(new Vector3(_netPelvis.x, _net[27], _netPelvis.z), true); } catch { }
            }
            else if (!Dead)
            {
                // chase the snapshot position in XZ only
                Vector3 seek = new Vector3(err.x, 0f, err.z);
                Vector3 vel = _pelvis.velocity; vel.y = 0f;
                // A spring of 30 per metre pulls toward the snapshot, with velocity damping that
                // reaches full strength once the gap is 0.5 m.
                _pelvis.AddForce(seek * 30f - vel * 4f * Mathf.Clamp01(seek.magnitude * 2f),
                                 ForceMode.Acceleration);
            }

            Vector3 head = HeadPos;
            Vector3 hip = (head + _pelvis.position) * 0.5f;
            if (Time.time > _touchCooldown)
            {
                // Copies test only the head and hip points. A hit is forwarded through OnTouched.
                if (Near(leftHand, head, 0.32f) || Near(rightHand, head, 0.32f)
                 || Near(leftHand, hip, 0.30f)  || Near(rightHand, hip, 0.30f))
                {
                    OnTouched();
                }
            }
        }

        /// <summary>Play a line the owner chose.</summary>
        public void PlayLine(VoiceLine line, VoiceCategory cat)
        {
            // Unlike Say, this updates neither _lastLine nor _lastLineEnd. It only plays the clip
            // and drives MouthOpen.
            if (_voice == null || line?.Clip == null) return;
            _voice.Stop();
            _voice.clip = line.Clip;
            _voice.volume = Settings.VoiceVolume.Value;
            _voice.Play();
            _currentLine = line;        // drives MouthOpen on this copy too
            _lineStart = Time.time;
            if (Settings.DebugLog.Value) MelonLogger.Msg($"[Voice] (copy) {AvatarTitle}: {cat} '{line.Name}'");
        }

        // ---- cleanup --------------------------------------------------------

        public void Destroy()
        {
            // Both hands release what they hold before the rig object is destroyed. Rig is set to
            // null afterwards, so Tick and OverrideTracking return early.
            try
            {
                if (Rig == null) return;
                try { Rig.physicsRig.leftHand.DetachObject(); } catch { }
                try { Rig.physicsRig.rightHand.DetachObject(); } catch { }
                Object.Destroy(Rig.gameObject);
            }
            catch { }
            Rig = null;
        }
    }
}
