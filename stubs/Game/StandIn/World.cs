// The stand-in world's shared state: where everything prints, the live objects, the ground
// pieces of the level and the work queued for a later frame. The host drives it.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace StandIn
{
    public static class World
    {
        public static TextWriter Out = Console.Out;
        public static readonly List<GameObject> Objects = new();
        /// <summary>Actions run at the start of the next frame (asset loads answer there).</summary>
        public static readonly List<Action> NextFrame = new();

        public static void Print(string line) { lock (Out) Out.WriteLine(line); }

        /// <summary>Advances the game clock by one frame; real time goes by realDt.</summary>
        public static void AdvanceTime(float dt, float realDt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.realtimeSinceStartup += realDt;
            Time.frameCount++;
        }

        /// <summary>Loading a level destroys its objects, except those kept across loads.</summary>
        public static void UnloadLevel()
        {
            foreach (var go in Objects.FindAll(o => o.transform.parent == null && !o.KeepOnLoad))
                UnityEngine.Object.Destroy(go);
        }

        public static void Seed(int seed) => UnityEngine.Random.Rng = new System.Random(seed);

        /// <summary>Runs what was queued for this frame.</summary>
        public static void RunQueued()
        {
            var now = NextFrame.ToArray();
            NextFrame.Clear();
            foreach (var a in now) a();
        }
    }
}
