using System.Collections.Generic;
using UnityEngine;

namespace NpcVoiceMod
{
    /// <summary>
    /// A library of parametric gestures; each writes a Pose offset.
    ///
    /// Conventions: t = seconds into the gesture (always >= 0); b = this NPC's body metrics;
    /// p is modified in place (set absolute values, or +/- your own offset where a partial
    /// gesture only overrides local targets).
    /// </summary>
    public static class Gestures
    {
        // A few handy pitch values for arm rest-pose rotations
        private const float LUp    = 90f;      // L arm pointing straight up (forward axis)
        private const float RUp    = -90f;     // R arm straight up (mirrored roll makes it point up)
        private const float LDown  = -90f;     // L arm pointing straight down
        private const float RDown  = 90f;      // R arm straight down

        public static readonly Dictionary<string, GestureDef> All = new();
        public static readonly List<GestureDef> Idle = new(); // gestures the idle loop randomly picks from

        // ---------------- rotation helpers ----------------
        private static Quaternion LH(float pitch, float yaw = 0f, float roll = 0f) => Quaternion.Euler(pitch, yaw, roll);
        /// <summary>
        /// RH builds exactly the same rotation as LH. Any left/right mirroring has to come from the
        /// angles the caller passes, as in Comfort's yaw ±30 and roll ±90.
        /// </summary>
        private static Quaternion RH(float pitch, float yaw = 0f, float roll = 0f) => Quaternion.Euler(pitch, yaw, roll);
        // ---------------- oscillation helpers ----------------
        private static float Sin(float t, float speed, float phase = 0f) => Mathf.Sin(t * speed + phase);
        /// <summary>
        /// The absolute value folds the negative half of the sine upward, so Ping repeats every
        /// π/speed seconds, twice as often as Sin at the same speed. Ping(t, 9f) peaks about every
        /// 0.35 s.
        /// </summary>
        private static float Ping(float t, float speed) => Mathf.Abs(Mathf.Sin(t * speed)); // 0..1..0.. via sin

        /// <summary>
        /// idle defaults to true, so every gesture registered without idle: false lands in the idle
        /// pool. A repeated name replaces its entry in All but is appended to Idle again, so Idle
        /// then holds both the earlier and the new definition.
        /// </summary>
        private static GestureDef Add(string name, float dur, GestureFn fn, bool idle = true)
        {
            var d = new GestureDef(name, dur, fn);
            All[name] = d;
            if (idle) Idle.Add(d);
            return d;
        }

        /// <summary>
        /// Returns null for an unknown name. The dictionary uses the default string comparer, so
        /// names are case-sensitive.
        /// </summary>
        public static GestureDef Get(string name) => All.TryGetValue(name, out var d) ? d : null;

        // ====================================================================
        // ACTION GESTURES (Idle = false; manual only)
        // ====================================================================
        static Gestures()
        {
            // --- Wave: right arm up, forearm swinging side to side ---
            Add("Wave", 2.4f, (float t, Body b, ref Pose p) =>
            {
                // The swing and the roll share Sin(t, 10f), so the hand tilts in step with its
                // sideways motion. One swing takes about 0.63 s, nearly four in 2.4 s.
                p.R = new Vector3(b.Side * 1.3f + Sin(t, 10f, 0) * 0.11f * b.S, b.Shoulder + 0.28f * b.S, 0.18f * b.S);
                p.RR = RH(-70f, 0f, Sin(t, 10f, 0) * 20f);
            }, idle: false);

            // --- Beckon: right arm out at chest height, flicking both directions ---
            Add("Beckon", 2.6f, (float t, Body b, ref Pose p) =>
            {
                // Ping pulls the hand in from 0.38·S to 0.24·S of reach, twice per wrist cycle of
                // Sin(t, 5f).
                p.R = new Vector3(b.Side * 0.9f, b.Shoulder - 0.05f * b.S, (0.38f - Ping(t, 5f) * 0.14f) * b.S);
                p.RR = RH(-10f + Sin(t, 5f) * 35f, 0f, 0f);
            }, idle: false);

            // --- Hands Up: both arms straight up, small prayer-like hand flex ---
            Add("HandsUp", 1f, (float t, Body b, ref Pose p) =>
            {
                // The slightly different speeds (17 and 19) keep the two hands from trembling in
                // lockstep. The 0.006 amplitude is not scaled by S.
                p.L = new Vector3(-b.Side * 1.15f + Sin(t, 17f) * 0.006f, b.Head + 0.18f * b.S, 0.12f * b.S);
                p.R = new Vector3( b.Side * 1.15f + Sin(t, 19f) * 0.006f, b.Head + 0.18f * b.S, 0.12f * b.S);
                p.LR = LH(-80f); p.RR = RH(-80f);
                // Arm targets are assigned outright, but head values are added, so head motion
                // stacks on whatever p already carries.
                p.HeadEuler.x += 5f;
            }, idle: false);

            // --- Talk: animated, loud gesturing ---
            Add("Talk", 1f, (float t, Body b, ref Pose p) =>
            {
                p.L = new Vector3(-b.Side * 0.7f, b.Hip + 0.16f * b.S + Sin(t, 3.1f) * 0.04f, 0.26f * b.S + Sin(t, 2.3f) * 0.04f);
                p.R = new Vector3( b.Side * 0.7f, b.Hip + 0.16f * b.S + Sin(t, 2.7f, 1f) * 0.05f, 0.26f * b.S + Sin(t, 1.9f, 2f) * 0.05f);
                p.LR = LH(20f); p.RR = RH(20f);
            }, idle: false);

            // --- Angry: fist shake + narrowed stance ---
            Add("Angry", 3.5f, (float t, Body b, ref Pose p) =>
            {
                p.R = new Vector3(b.Side * 0.8f, b.Shoulder + 0.05f * b.S + Sin(t, 12f) * 0.05f, 0.35f * b.S);
                p.RR = RH(-30f);
                p.L = new Vector3(-b.Side * 1.05f, b.Hip * 1.0f + 0.05f, 0f);
                p.LR = LH(80f, 0f, 30f);
                p.HeadEuler.y += Sin(t, 9f) * 12f;
                p.HeadOffset.z += 0.05f * b.S; // leaning forward
            }, idle: false);

            // --- Comfort: puffed chest, arms spread low, head back ---
            Add("Comfort", 4f, (float t, Body b, ref Pose p) =>
            {
                p.L = new Vector3(-b.Side * 1.4f, b.Chest, 0.3f * b.S);
                p.R = new Vector3( b.Side * 1.4f, b.Chest, 0.3f * b.S);
                p.LR = LH(0f, -30f, 90f);
                p.RR = RH(0f, 30f, -90f);
                p.HeadEuler += new Vector3(8f, 0f, 12f);
            }, idle: false);

            // --- Bow: bow forward from the waist and back up ---
            Add("Bow", 2.6f, (float t, Body b, ref Pose p) =>
            {
                // The divisor 2.6 must equal the duration passed to Add, so q runs 0 → 1 → 0 over
                // exactly the gesture's life. At t = 1.3 the bow is deepest: the head is 0.2·S
                // lower and pitched +40°. Clamp01 holds q at 0 for any t past 2.6.
                float q = Mathf.Sin(Mathf.Clamp01(t / 2.6f) * Mathf.PI); // 0..1..0 envelope
                p.HeadOffset += new Vector3(0f, -0.2f * b.S * q, 0.18f * b.S * q);
                p.HeadEuler.x += 40f * q;
                p.R = new Vector3(b.Side * 0.3f, b.Chest, 0.2f * b.S); p.RR = RH(20f, -40f) ;
            }, idle: false);

            // --- Laugh: chest heaves ---
            Add("Laugh", 3.2f, (float t, Body b, ref Pose p) =>
            {
                p.L = new Vector3(-b.Side * 0.6f, b.Belly, 0.22f * b.S);
                p.R = new Vector3( b.Side * 0.6f, b.Belly, 0.22f * b.S);
                p.LR = LH(30f, 30f); p.RR = RH(30f, -30f);
                p.HeadEuler.x += -15f + Sin(t, 14f) * 6f;
                p.HeadOffset.y += Sin(t, 14f) * 0.015f;
            }, idle: false);

            // --- Point Self: one arm pointing at own chest ---
            Add("PointSelf", 2.2f, (float t, Body b, ref Pose p) =>
            {
                p.R = new Vector3(b.Side * 0.15f, b.Chest, 0.22f * b.S);
                p.RR = RH(0f, -150f);
                p.HeadEuler.x += 10f;
            }, idle: false);

            // --- Palm Up: lazy offer at the waist ---
            Add("PalmUp", 2.4f, (float t, Body b, ref Pose p) =>
            {
                p.R = new Vector3(b.Side * 0.7f, b.Belly + 0.05f, 0.4f * b.S);
                p.RR = RH(10f, 0f, -90f); // roll-90 about pitch 10 gives a nearly-flat palm-up hand
                p.HeadEuler.x += 12f;
            }, idle: false);

            // --- Heart: two arms crossed low in front ---
            Add("Heart", 3f, (float t, Body b, ref Pose p) =>
            {
                p.L = new Vector3(-b.Side * 0.25f, b.Chest + 0.03f, 0.2f * b.S);
                p.R = new Vector3( b.Side * 0.05f, b.Chest + 0.03f, 0.22f * b.S);
                p.LR = LH(10f, 60f); p.RR = RH(10f, -60f);
                p.HeadEuler += new Vector3(10f, 0f, 10f + Sin(t, 2f) * 5f);
            }, idle: false);

            // --- Head Shake ("no") ---
            Add("HeadShakeNo", 2f, (float t, Body b, ref Pose p) => { p.HeadEuler.y += Sin(t, 9f) * 18f; }, idle: false);
            // --- Nod ("yes") ---
            Add("NodYes", 2f, (float t, Body b, ref Pose p) => { p.HeadEuler.x += Sin(t, 9f) * 12f; }, idle: false);

            // ====================================================================
            // IDLE GESTURES (looping fillers)
            // ====================================================================

            // --- Stretch Up: both arms straight up for a few seconds then relax ---
            Add("StretchUp", 4f, (float t, Body b, ref Pose p) =>
            {
                // The divisor 4 must match the 4 s duration, as in Bow. The targets are lerped
                // from the incoming p.L, p.R, p.LR and p.RR, and q is 0 at both ends, so the
                // stretch blends in and out of whatever pose p already held.
                float q = Mathf.Sin(Mathf.Clamp01(t / 4f) * Mathf.PI);
                p.L = Vector3.Lerp(p.L, new Vector3(-b.Side * 0.6f, b.Head + 0.4f * b.S, 0.05f), q);
                p.R = Vector3.Lerp(p.R, new Vector3( b.Side * 0.6f, b.Head + 0.4f * b.S, 0.05f), q);
                p.LR = Quaternion.Slerp(p.LR, LH(-85f), q); p.RR = Quaternion.Slerp(p.RR, RH(-85f), q);
                p.HeadEuler.x -= 20f * q;
            });

            // --- Stretch Side: arms slowly swing slightly out/down from T-pose and back ---
            Add("StretchSide", 3.5f, (float t, Body b, ref Pose p) =>
            {
                p.L = new Vector3(-b.Side * 2.6f, b.Shoulder, 0.05f);
                p.R = new Vector3( b.Side * 2.6f, b.Shoulder, 0.05f);
                p.LR = LH(0f, -90f); p.RR = RH(0f, 90f);
                p.HeadEuler.z += Sin(t, 1.5f) * 10f;
            });

            // --- Scratch Head: one arm cupping/rubbing the back of head/neck ---
            Add("ScratchHead", 3f, (float t, Body b, ref Pose p) =>
            {
                p.R = new Vector3(b.Side * 0.35f + Sin(t, 14f) * 0.02f, b.Head + 0.12f * b.S, 0.02f + Sin(t, 14f, 1f) * 0.02f);
                p.RR = RH(-60f, -60f);
                p.HeadEuler += new Vector3(5f, 0f, -8f);
            });

            // --- Check Watch: raise the back-of-hand to eye level briefly ---
            Add("CheckWatch", 2.8f, (float t, Body b, ref Pose p) =>
            {
                p.L = new Vector3(-b.Side * 0.3f, b.Chest - 0.05f, 0.3f * b.S);
                p.LR = LH(0f, 70f, -90f);
                p.HeadEuler += new Vector3(35f, -15f, 0f);
            });

            // --- Cross Arms ---
            Add("CrossArms", 5f, (float t, Body b, ref Pose p) =>
            {
                // The left hand goes to +Side and the right to -Side, the reverse of most
                // gestures; this is what lays the forearms across each other.
                p.L = new Vector3(b.Side * 0.35f, b.Chest - 0.08f, 0.2f * b.S);
                p.R = new Vector3(-b.Side * 0.35f, b.Chest - 0.04f, 0.22f * b.S);
                p.LR = LH(10f, 80f); p.RR = RH(10f, -80f);
            });

            // --- Hands On Hips (arms out to the sides at hip level, elbows bent) ---
            Add("HandsOnHips", 4.5f, (float t, Body b, ref Pose p) =>
            {
                p.L = new Vector3(-b.Side * 1.05f, b.Hip + 0.06f, -0.02f);
                p.R = new Vector3( b.Side * 1.05f, b.Hip + 0.06f, -0.02f);
                p.LR = LH(80f, 0f, 40f); p.RR = RH(80f, 0f, -40f);
            });

            // --- Shrug: both arms slightly lift with a shoulder bounce ---
            Add("Shrug", 2.2f, (float t, Body b, ref Pose p) =>
            {
                // Ping(t, 2.8f) repeats about every 1.12 s, so the 2.2 s shrug bounces about
                // twice.
                float a = Ping(t, 2.8f);
                p.L = new Vector3(-b.Side * 1.4f, b.Belly + 0.05f * a, 0.25f * b.S);
                p.R = new Vector3( b.Side * 1.4f, b.Belly + 0.05f * a, 0.25f * b.S);
                p.LR = LH(0f, -30f, 90f); p.RR = RH(0f, 30f, -90f);
                p.HeadEuler.z += 12f * a;
                p.HeadOffset.y += 0.03f * a;
            });

            // --- Look At Hands: hands raise slightly and sway side to side ---
            Add("LookAtHands", 3f, (float t, Body b, ref Pose p) =>
            {
                p.L = new Vector3(-b.Side * 0.35f, b.Belly + 0.05f, 0.32f * b.S);
                p.R = new Vector3( b.Side * 0.35f, b.Belly + 0.05f, 0.32f * b.S);
                p.LR = LH(0f, 0f, Sin(t, 3f) * 60f);
                p.RR = RH(0f, 0f, Sin(t, 3f, 1f) * 60f);
                p.HeadEuler.x += 40f;
            });

            // --- Clap: hands move toward each other and apart briefly ---
            Add("Clap", 2.5f, (float t, Body b, ref Pose p) =>
            {
                float close = 0.03f + Ping(t, 9f) * 0.14f; // 0.03 .. 0.17
                p.L = new Vector3(-close * b.S, b.Chest, 0.32f * b.S);
                p.R = new Vector3( close * b.S, b.Chest, 0.32f * b.S);
                p.LR = LH(-20f); p.RR = RH(-20f);
            });

            // --- Thumbs Up: one arm up with a thumbs-up hand pose (forearm stays in place) ---
            Add("ThumbsUp", 2.2f, (float t, Body b, ref Pose p) =>
            {
                p.R = new Vector3(b.Side * 0.8f, b.Chest, 0.38f * b.S);
                p.RR = RH(0f, 0f, 0f); // hand pointing up instead of forward: just dont tilt
                p.HeadEuler.x += 5f;
            });

            // --- Salute: one arm up, fingers to brow ---
            Add("Salute", 2.4f, (float t, Body b, ref Pose p) =>
            {
                p.R = new Vector3(b.Side * 0.45f, b.Head + 0.06f * b.S, 0.12f * b.S);
                p.RR = RH(-40f, -70f);
                p.HeadEuler.x -= 5f;
            });

            // --- Facepalm: one hand up to the face with a deep head nod ---
            Add("Facepalm", 2.6f, (float t, Body b, ref Pose p) =>
            {
                p.R = new Vector3(b.Side * 0.1f, b.Head - 0.02f, 0.14f * b.S);
                p.RR = RH(-60f, -150f);
                p.HeadEuler.x += 25f; p.HeadOffset.z += 0.03f;
            });

            // --- Yawn: head back, arms drifting up/around, slow ---
            Add("Yawn", 3.2f, (float t, Body b, ref Pose p) =>
            {
                p.R = new Vector3(b.Side * 0.15f, b.Head - 0.08f * b.S, 0.15f * b.S);
                p.RR = RH(-40f, -150f);
                p.HeadEuler.x -= 22f;
                p.L = new Vector3(-b.Side * 1.6f, b.Shoulder + 0.1f, 0f); p.LR = LH(-40f, -60f);
            });

            // --- Wipe Forehead: one hand raises and sweeps across the brow ---
            Add("WipeForehead", 2.2f, (float t, Body b, ref Pose p) =>
            {
                // Hand x runs from 0.4·Side to -0.2·Side across the 2.2 s and crosses the middle
                // at t ≈ 1.47 s (0.4 / 0.6 × 2.2). The 2.2 here must track the duration.
                p.R = new Vector3(b.Side * (0.4f - Mathf.Clamp01(t / 2.2f) * 0.6f), b.Head + 0.07f * b.S, 0.13f * b.S);
                p.RR = RH(-50f, -150f);
                p.HeadEuler.x -= 8f;
            });

            // --- Rub Hands: hands come together in front of the chest, palms facing in, rubbing ---
            Add("RubHands", 3f, (float t, Body b, ref Pose p) =>
            {
                p.L = new Vector3(-0.04f * b.S, b.Belly + 0.04f + Sin(t, 12f) * 0.03f, 0.26f * b.S);
                p.R = new Vector3( 0.04f * b.S, b.Belly + 0.04f - Sin(t, 12f) * 0.03f, 0.26f * b.S);
                p.LR = LH(0f, 0f, 0f); p.RR = RH(0f, 0f, 0f);
                p.HeadEuler.x += 20f;
            });

            // --- Point Far: one arm extended out to the side pointing, other hangs ---
            Add("PointFar", 2.5f, (float t, Body b, ref Pose p) =>
            {
                p.R = new Vector3(b.Side * 1.4f, b.Shoulder, 0.5f * b.S);
                p.RR = RH(0f, 25f); // hand still mostly forward
                p.HeadEuler.y += 25f;
            });

            // --- Look Up: head tilt back, slowly looking around ---
            Add("LookUp", 3.5f, (float t, Body b, ref Pose p) =>
            {
                p.HeadEuler.x -= 35f;
                p.HeadEuler.y += Sin(t, 1.2f) * 20f;
            });

            // --- Look At Feet: head down, stays ---
            Add("LookAtFeet", 2.5f, (float t, Body b, ref Pose p) =>
            {
                p.HeadEuler.x += 45f;
            });

            // --- Shake Head: small quick side shake ---
            Add("ShakeHead", 2f, (float t, Body b, ref Pose p) => { p.HeadEuler.y += Sin(t, 8f) * 15f; });
            // --- Nod: small quick up-down ---
            Add("Nod", 2f, (float t, Body b, ref Pose p) => { p.HeadEuler.x += Sin(t, 7f) * 10f; });

            // --- Look Around: head turns slowly left then right ---
            Add("LookAround", 5f, (float t, Body b, ref Pose p) =>
            {
                // At 1.3 rad/s one left-right sweep takes about 4.8 s, so the 5 s gesture shows
                // roughly one full look each way.
                p.HeadEuler.y += Mathf.Sin(t * 1.3f) * 55f;
                p.HeadEuler.x += Mathf.Sin(t * 0.7f) * 8f;
            });

            // --- Squat: a slow crouch down and back up (hips drop under) ---
            Add("Squat", 4f, (float t, Body b, ref Pose p) =>
            {
                // The divisor matches the 4 s duration; the deepest crouch, with the head 0.55·S
                // lower, comes at t = 2.
                float q = Mathf.Sin(Mathf.Clamp01(t / 4f) * Mathf.PI); // 0..1..0
                p.HeadOffset.y -= 0.55f * b.S * q;
                p.HeadOffset.z += 0.05f * q;
                // These are offsets on whatever hand targets p already holds, so the hands drop
                // with the body instead of being placed absolutely.
                p.L.y -= 0.4f * b.S * q; p.R.y -= 0.4f * b.S * q;
                p.L.z += 0.2f * q; p.R.z += 0.2f * q;
            });

            // --- Peek: head turns right/left, as if glancing around ---
            Add("Peek", 3f, (float t, Body b, ref Pose p) =>
            {
                // The divisor 3 matches the duration, so the head is 0.05 higher at t = 1.5 and
                // back by the end.
                p.HeadOffset.y += 0.05f * Mathf.Sin(Mathf.Clamp01(t / 3f) * Mathf.PI); // bob a bit taller
                p.HeadEuler.y += Sin(t, 1.5f) * 30f;
            });

            // --- Lean Left / Right: whole upper body shifts a little ---
            Add("LeanLeft", 3.5f, (float t, Body b, ref Pose p) =>
            {
                // The divisor matches the 3.5 s duration; the peak shift of 0.15·S with a 12° roll
                // comes at t = 1.75.
                float q = Mathf.Sin(Mathf.Clamp01(t / 3.5f) * Mathf.PI);
                p.HeadOffset.x -= 0.15f * b.S * q;
                p.HeadEuler.z += 12f * q;
            });
            Add("LeanRight", 3.5f, (float t, Body b, ref Pose p) =>
            {
                // This mirrors LeanLeft, with both the x shift and the roll reversed in sign.
                float q = Mathf.Sin(Mathf.Clamp01(t / 3.5f) * Mathf.PI);
                p.HeadOffset.x += 0.15f * b.S * q;
                p.HeadEuler.z -= 12f * q;
            });

            // --- Dance: lively sustained beat motion ---
            Add("Dance", 8f, (float t, Body b, ref Pose p) =>
            {
                const float f = 7f;                      // rad/s for a full arm/body cycle
                // One arm cycle at f lasts about 0.9 s. The head sway below uses 3.5, half of f,
                // so one head sway spans two arm cycles.
                float side = Sin(t, f, 0f);             // -1..1 left-right pendulum
                p.L = new Vector3(-b.Side * 1.2f, b.Chest + side * 0.15f, 0.25f * b.S);
                p.R = new Vector3( b.Side * 1.2f, b.Chest - side * 0.15f, 0.25f * b.S);
                p.LR = LH(-30f + side * 30f); p.RR = RH(-30f - side * 30f);
                // head bobbing with each beat
                p.HeadOffset.x += Sin(t, 3.5f) * 0.08f * b.S;
                // Ping at f dips the head twice per arm cycle, about every 0.45 s.
                p.HeadOffset.y += Ping(t, f) * -0.04f;
                p.HeadEuler.z += Sin(t, 3.5f) * 10f;
            });

            // --- Air Guitar: one hand up high on the neck, other strumming at the belly ---
            Add("AirGuitar", 5f, (float t, Body b, ref Pose p) =>
            {
                p.L = new Vector3(-b.Side * 1.3f, b.Chest + 0.05f, 0.35f * b.S);
                p.LR = LH(-20f, -40f);
                p.R = new Vector3( b.Side * 0.4f, b.Belly + Sin(t, 16f) * 0.06f, 0.25f * b.S);
                p.RR = RH(30f, -30f);
                p.HeadEuler.x += 15f + Sin(t, 8f) * 10f;
            });

            // --- Boxing: guarded fists at chest, alternating jabs ---
            Add("Boxing", 4f, (float t, Body b, ref Pose p) =>
            {
                // The two cues are half a cycle apart and clamped at zero, so the fists jab on
                // alternate half-cycles and never together. At speed 7 a full cycle lasts about
                // 0.9 s, which gives one jab per fist in that time.
                float a = Mathf.Max(0, Sin(t, 7f)), c = Mathf.Max(0, Sin(t, 7f, Mathf.PI)); // left vs right cue
                p.L = new Vector3(-b.Side * 0.6f, b.Shoulder - 0.05f, (0.2f + a * 0.35f) * b.S); // left fist flicks out briefly
                p.R = new Vector3( b.Side * 0.6f, b.Shoulder - 0.05f, (0.2f + c * 0.35f) * b.S);
                p.LR = LH(0f); p.RR = RH(0f);
                p.HeadEuler.x += 10f;
            });

            // --- Jumping Jacks: arms swing up to overhead and back down ---
            Add("JumpingJacks", 4.5f, (float t, Body b, ref Pose p) =>
            {
                float q = Ping(t, 4f); // 0..1..0
                // At q = 0 the hands are at hip height, x = ±Side, pitch 55°. At q = 1 they are
                // 0.3·S above the head, x = ±2.2·Side, pitch -80°. Ping(t, 4f) repeats about every
                // 0.79 s, so about 5.7 jacks fit into 4.5 s.
                p.L = new Vector3(-b.Side * (1f + q * 1.2f), Mathf.Lerp(b.Hip, b.Head + 0.3f * b.S, q), 0.05f);
                p.R = new Vector3( b.Side * (1f + q * 1.2f), Mathf.Lerp(b.Hip, b.Head + 0.3f * b.S, q), 0.05f);
                p.LR = LH(Mathf.Lerp(55f, -80f, q)); p.RR = RH(Mathf.Lerp(55f, -80f, q)) ;
                p.HeadOffset.y += q * 0.04f;
            });

            // --- Phone Call: hand up to ear (phone in hand), head turned, other arm at side ---
            Add("PhoneCall", 6f, (float t, Body b, ref Pose p) =>
            {
                p.R = new Vector3(b.Side * 0.45f, b.Head - 0.02f, 0.02f);
                p.RR = RH(-75f, -40f);
                p.HeadEuler += new Vector3(5f, Sin(t, 0.9f) * 25f, -10f);
            });

            // --- Typing: little finger taps on both hands held at chest height ---
            Add("TypingAir", 3.5f, (float t, Body b, ref Pose p) =>
            {
                // The different speeds (13 and 11) keep the hands tapping out of step.
                float lt = Ping(t, 13f), rt = Ping(t, 11f); // little offsets = fingertips moving
                p.L = new Vector3(-b.Side * 0.4f, b.Belly + lt * 0.03f, 0.3f * b.S);
                p.R = new Vector3( b.Side * 0.4f, b.Belly + rt * 0.03f, 0.3f * b.S);
                p.LR = LH(30f); p.RR = RH(30f);
                p.HeadEuler.x += 30f;
            });

            // --- Hands Behind Back: both hands together behind the body (posture shift) ---
            Add("HandsBehindBack", 6f, (float t, Body b, ref Pose p) =>
            {
                p.L = new Vector3(-0.06f * b.S, b.Hip, -0.18f * b.S);
                p.R = new Vector3( 0.06f * b.S, b.Hip, -0.18f * b.S);
                p.LR = LH(60f); p.RR = RH(60f) ;
                p.HeadEuler.y += Sin(t, 0.8f) * 15f;
            });

            // --- Scratch Arm: one arm up across the body to scratch the other arm near the elbow ---
            Add("ScratchArm", 2.8f, (float t, Body b, ref Pose p) =>
            {
                p.L = new Vector3(-b.Side * 0.4f, b.Belly, 0.25f * b.S); // resting arm
                p.LR = LH(10f, 60f);
                // The right hand sits at -Side, on the left half of the body, so it reaches the
                // other arm.
                p.R = new Vector3(-b.Side * 0.15f + Sin(t, 14f) * 0.03f, b.Belly + 0.06f, 0.25f * b.S);
                p.RR = RH(30f, -60f); // scratching forearm up near elbow
                p.HeadEuler.x += 30f;
            });

            // --- Rub Neck: one hand wraps around the back of the neck ---
            Add("RubNeck", 3f, (float t, Body b, ref Pose p) =>
            {
                p.R = new Vector3(b.Side * 0.25f, b.Head - 0.12f * b.S + Sin(t, 6f) * 0.02f, -0.06f * b.S);
                p.RR = RH(-80f, -120f);
                p.HeadEuler += new Vector3(-10f, 0, -12f);
            });

            // --- Pat Belly: one hand pats the tummy ---
            Add("PatBelly", 2.6f, (float t, Body b, ref Pose p) =>
            {
                p.R = new Vector3(b.Side * 0.2f, b.Belly - 0.05f, (0.22f + Ping(t, 6f) * 0.04f) * b.S);
                p.RR = RH(60f, -60f);
                p.L = new Vector3(-b.Side * 0.2f, b.Belly - 0.05f, 0.22f * b.S);
                p.LR = LH(60f, 60f);
                p.HeadEuler.x += 25f;
            });

            // --- Fan Self: one hand held up near the face, fanning ---
            Add("FanFace", 3f, (float t, Body b, ref Pose p) =>
            {
                p.R = new Vector3(b.Side * 0.4f + Sin(t, 12f) * 0.05f, b.Head - 0.08f, 0.25f * b.S);
                p.RR = RH(-50f, -40f, Sin(t, 12f) * 30f);
                p.HeadEuler.x -= 12f;
            });

            // --- Think: one hand to the chin ---
            Add("ThinkChin", 4f, (float t, Body b, ref Pose p) =>
            {
                p.R = new Vector3(b.Side * 0.1f, b.Head - 0.14f * b.S, 0.14f * b.S);
                p.RR = RH(-70f, -130f);
                // The left hand sits at +Side, across the body, under the chin hand.
                p.L = new Vector3(b.Side * 0.2f, b.Chest - 0.08f, 0.2f * b.S); // other arm pinned near torso in front
                p.LR = LH(10f, 80f);
                p.HeadEuler += new Vector3(-10f, Sin(t, 0.8f) * 15f, 8f);
            });

            // --- Cheer: both arms up and raised up and down animatedly ---
            Add("Cheer", 3f, (float t, Body b, ref Pose p) =>
            {
                float lift = Ping(t, 6f); // up-down motion
                p.L = new Vector3(-b.Side * 1.1f, b.Head + (0.2f + lift * 0.15f) * b.S, 0.08f);
                p.R = new Vector3( b.Side * 1.1f, b.Head + (0.2f + lift * 0.15f) * b.S, 0.08f);
                p.LR = LH(-80f); p.RR = RH(-80f) ;
                p.HeadEuler.x -= 15f;
                p.HeadOffset.y += lift * 0.03f;
            });

            // --- Flex arms / bicep pose ---
            Add("Flex", 3f, (float t, Body b, ref Pose p) =>
            {
                p.L = new Vector3(-b.Side * 1.7f, b.Head + 0.02f, 0f);
                p.R = new Vector3( b.Side * 1.7f, b.Head + 0.02f, 0f);
                p.LR = LH(-80f, -30f); p.RR = RH(-80f, 30f);
                p.HeadEuler.y += Sin(t, 2f) * 30f; // turn side to side
            });

            // --- Shake out hands (stress release): arms lifted, wrists shaking ---
            Add("ShakeOutHands", 2.2f, (float t, Body b, ref Pose p) =>
            {
                p.L = new Vector3(-b.Side * 0.9f, b.Hip + 0.1f + Sin(t, 22f) * 0.03f, 0.2f * b.S);
                p.R = new Vector3( b.Side * 0.9f, b.Hip + 0.1f + Sin(t, 23f, 1f) * 0.03f, 0.2f * b.S);
                p.LR = LH(55f, 0f, Sin(t, 22f) * 40f);
                p.RR = RH(55f, 0f, Sin(t, 23f) * 40f);
                // hands at sides slightly uneven frequencies so they "vibrate" differently
            });

            // --- Sneeze: head back, quick forward dip, hand up to the face ---
            Add("Sneeze", 2.4f, (float t, Body b, ref Pose p) =>
            {
                // u ramps from 0 to -1 over the first 1.4 s, tipping the head back to -25°. At t =
                // 1.4 it jumps to +1 for the forward dip, then falls back to 0 by t = 1.9 and
                // holds there until the 2.4 s end. For example, t = 0.7 gives u = -0.5 (pitch
                // -12.5°), and t = 1.65 gives u = 0.5 (pitch +12.5°, forward offset 0.04).
                float u = t < 1.4f ? -Mathf.Clamp01(t / 1.4f) : Mathf.Clamp01(1f - (t - 1.4f) * 2f); // -1 back, +1 forward
                p.R = new Vector3(b.Side * 0.1f, b.Head - 0.08f * b.S, 0.13f * b.S);
                p.RR = RH(-50f, -150f);
                // Only the forward half of u pushes the head forward; while the head tips back the
                // z offset stays 0.
                p.HeadEuler.x += u * 25f; p.HeadOffset.z += (u > 0 ? u : 0) * 0.08f;
            });

            // --- Wave gently (smaller, quicker, left arm) ---
            Add("Wave2", 2f, (float t, Body b, ref Pose p) =>
            {
                p.L = new Vector3(-b.Side * 1.3f + Sin(t, 9f) * 0.1f * b.S, b.Shoulder + 0.25f * b.S, 0.15f * b.S);
                p.LR = LH(-70f, 0f, Sin(t, 9f) * 20f);
            });

            // --- Count money: one hand held up, the other flicking through ---
            Add("CountMoney", 3.5f, (float t, Body b, ref Pose p) =>
            {
                p.L = new Vector3(-b.Side * 0.2f, b.Belly + 0.05f, 0.3f * b.S);
                p.LR = LH(0f, 20f, -60f);
                p.R = new Vector3( b.Side * 0.05f + Sin(t, 10f) * 0.03f, b.Belly + 0.08f, 0.3f * b.S);
                p.RR = RH(10f, -20f);
                p.HeadEuler.x += 35f;
            });

            // --- Stomp: body dips with each beat, arms bounce ---
            Add("Stomp", 3f, (float t, Body b, ref Pose p) =>
            {
                // The head dips and the hands rise on the same Ping beat. These are offsets added
                // to the existing pose rather than set outright.
                p.HeadOffset.y += -Ping(t, 5f) * 0.05f;
                p.HeadEuler.x += Ping(t, 5f) * 6f;
                p.L.y += Ping(t, 5f) * 0.05f;
                p.R.y += Ping(t, 5f) * 0.05f;
            });

            // --- Sway: gentle side-to-side body sway ---
            Add("Sway", 5f, (float t, Body b, ref Pose p) =>
            {
                p.HeadOffset.x += Sin(t, 1.6f) * 0.06f * b.S;
                p.HeadEuler.z += Sin(t, 1.6f) * 5f;
            });

            // --- Bored: head tilted, slowly looking about, arms slack ---
            Add("Bored", 5f, (float t, Body b, ref Pose p) =>
            {
                p.HeadEuler += new Vector3(-10f, Sin(t, 0.6f) * 40f, 6f);
                // This is a fixed offset on the existing hand targets and is not scaled by S.
                p.L.y -= 0.02f; p.R.y -= 0.02f;
            });

            // --- Salsa: arms out at chest, pushing back and forth with a hip shift ---
            Add("Salsa", 6f, (float t, Body b, ref Pose p) =>
            {
                p.L = new Vector3(-b.Side * 1f, b.Chest - 0.05f, 0.25f * b.S + Sin(t, 6f) * 0.08f);
                p.R = new Vector3( b.Side * 1f, b.Chest - 0.05f, 0.25f * b.S - Sin(t, 6f) * 0.08f);
                p.LR = LH(-10f); p.RR = RH(-10f);
                p.HeadOffset.x += Sin(t, 6f) * 0.07f * b.S;
            });
        }
    }
}
