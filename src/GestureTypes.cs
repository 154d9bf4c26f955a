using UnityEngine;

namespace NpcVoiceMod
{
    public struct Pose
    {
        public Vector3 L, R;          // hand / foot targets
        public Quaternion LR, RR;     // wrist / heel rotation
        public Vector3 HeadEuler;
        public Vector3 HeadOffset;    // head nudge
        /// <summary>
        /// Unity's Lerp and Slerp clamp t to 0..1. Positions blend linearly and rotations by slerp.
        /// </summary>
        public static Pose Lerp(Pose a, Pose b, float t)
        { var r = new Pose(); r.L = Vector3.Lerp(a.L, b.L, t); r.R = Vector3.Lerp(a.R, b.R, t);
          r.LR = Quaternion.Slerp(a.LR, b.LR, t); r.RR = Quaternion.Slerp(a.RR, b.RR, t);
          // Angles blend per component, so 350° to 10° sweeps through 180° rather than across 0°.
          r.HeadEuler = Vector3.Lerp(a.HeadEuler, b.HeadEuler, t);
          r.HeadOffset = Vector3.Lerp(a.HeadOffset, b.HeadOffset, t); return r; }
    }

    // Body scale
    public struct Body
    {
        public float Eye;      // eye height (m)
        public float S;        // width / depth multiplier
        // derived landmark bands (m)
        public float Head   { get { return Eye; } }
        /// <summary>
        /// Shoulder and Chest sit at fixed offsets below the eye scaled by S. With Eye 1.6 and S 1,
        /// Shoulder is 1.40 and Chest is 1.22.
        /// </summary>
        public float Shoulder { get { return Eye - 0.20f * S; } }
        public float Chest    { get { return Eye - 0.38f * S; } }
        /// <summary>
        /// Belly and Hip are fractions of Eye and ignore S. With Eye 1.6, Belly is 1.088 and Hip is
        /// 0.848.
        /// </summary>
        public float Belly    { get { return Eye * 0.68f; } }
        public float Hip      { get { return Eye * 0.53f; } }
        public float Side { get { return 0.24f * S; } }
        /// <summary>
        /// Only x and z are scaled by S. y stays in metres, matching the height bands.
        /// </summary>
        public Vector3 V(float x, float y, float z) { return new Vector3(x * S, y, z * S); }
    }

    /// <summary>
    /// A gesture: changes the pose, passed by reference, at time t.
    /// </summary>
    public delegate void GestureFn(float t, Body b, ref Pose p);

    public class GestureDef
    {
        public string Name; public float Duration; public GestureFn Fn;
        public GestureDef(string name, float duration, GestureFn fn) { Name = name; Duration = duration; Fn = fn; }
    }
}
