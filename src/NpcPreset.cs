using UnityEngine;

namespace NpcVoiceMod
{
    /// <summary>Which kind of NPC this is.</summary>
    public enum NpcPreset { Shopkeeper, Pedestrian }

    /// <summary>
    /// A gesture: changes the pose, passed by reference, at time t.
    /// </summary>
    public delegate void GestureFn(float t, Body b, ref Pose p);
}
