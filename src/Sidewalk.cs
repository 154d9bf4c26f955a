using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;

namespace NpcVoiceMod
{
    // KEEPS A WANDERING NPC ON A REAL STREET.
    //
    //   1. It identifies the GROUND by its physics surface, physics material,
    //      material and object names, and sorts it into road, walkway or
    //      crossing.
    //   2. It picks wander destinations whose route crosses as little road
    //      as possible.
    public static class Sidewalk
    {
        public static void ClearCache()
        {
            _cache.Clear(); // a map rebuild moves every piece of ground
        }

        public enum Ground { Unknown, Road, Walk, Crossing }

        private static readonly string[] RoadWords =
            { "road", "street", "asphalt", "tarmac", "highway", "lane", "strasse", "straße", "blacktop" };
        private static readonly string[] CrossWords =
            { "crosswalk", "zebra", "crossing" };
        private static readonly string[] WalkWords =
            { "sidewalk", "pavement", "curb", "kerb", "tile", "concrete", "brick",
              "grass", "floor", "wood", "carpet", "plaza", "walk" };
        private static readonly Dictionary<long, Ground> _cache = new Dictionary<long, Ground>();
        private static int _lastFrame = -1;

        /// <summary>
        /// The key covers a 1 m cell in x and z and a 2 m band in height. For example, (3.4, 5.0,
        /// -1.2) gives cell x 3, z -2, y 2.
        /// </summary>
        private static long Key(Vector3 p) =>
            Mathf.FloorToInt(p.x) * 73856093L ^ Mathf.FloorToInt(p.z) * 19349663L ^
            Mathf.FloorToInt(p.y * 0.5f) * 83492791L;

        // What is underfoot: identified by the material and physics surface a
        // map really uses for it, cached so walking stays cheap.
        public static Ground At(Vector3 p)
        {
            long k = Key(p);
            if (_cache.TryGetValue(k, out Ground g)) return g;
            string names = Describe(p);
            g = Classify(names);
            // The whole cache is dropped past 20000 entries, which caps its memory use.
            if (_cache.Count > 20000) _cache.Clear();
            _cache[k] = g;
            return g;
        }

        public static Ground Classify(string names)
        {
            if (string.IsNullOrEmpty(names)) return Ground.Unknown;
            // "plane", the default plane mesh's name, is dropped first, as it holds the road word "lane".
            string n = names.ToLowerInvariant().Replace("plane", "");
            // Order matters. Crossing is tested first because "crosswalk" also contains "walk",
            // and road is tested before walkway, so a name with both "road" and "sidewalk" counts
            // as road.
            foreach (var w in CrossWords) if (n.Contains(w)) return Ground.Crossing;
            foreach (var w in RoadWords) if (n.Contains(w)) return Ground.Road;
            foreach (var w in WalkWords) if (n.Contains(w)) return Ground.Walk;
            return Ground.Unknown;
        }

        // The surface, physics material and material that the ground at this
        // point actually uses.
        public static string Describe(Vector3 p)
        {
            // The ray starts 1 m above the point and reaches 2 m below it. Triggers are ignored.
            // With no hit the result is "", which Classify treats as Unknown.
            if (!Physics.Raycast(p + Vector3.up * 1.0f, Vector3.down, out RaycastHit hit, 3.0f,
                                 ~0, QueryTriggerInteraction.Ignore))
                return "";
            var parts = new List<string>();
            try
            {
                var col = hit.collider;
                if (col != null)
                {
                    // The surface data may sit on a parent object rather than on the collider's
                    // own object.
                    var ip = col.gameObject.GetComponent<ImpactProperties>();
                    if (ip == null)
                        ip = col.gameObject.GetComponentInParent<ImpactProperties>();
                    if (ip != null && ip.surfaceData != null) parts.Add("surface:" + ip.surfaceData.name);
                    if (col.sharedMaterial != null) parts.Add("phys:" + col.sharedMaterial.name);
                    var mr = col.gameObject.GetComponent<MeshRenderer>();
                    if (mr != null && mr.sharedMaterial != null) parts.Add("mat:" + mr.sharedMaterial.name);
                    parts.Add("obj:" + col.gameObject.name);
                    if (col.transform.parent != null) parts.Add("parent:" + col.transform.parent.name);
                }
            }
            catch { }
            return string.Join(" ", parts);
        }

        // Share of ground along a route that is road.
        public static float RoadFraction(List<Vector3> points)
        {
            int total = 0, road = 0;
            for (int i = 0; i + 1 < points.Count; i++)
            {
                var a = points[i]; var b = points[i + 1];
                // Samples fall about every 1.5 m, with 1 to 30 steps per segment and both ends
                // included. A 7 m segment gives 5 steps, so 6 samples. Shared corners are counted
                // twice.
                int steps = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(a, b) / 1.5f), 1, 30);
                for (int s = 0; s <= steps; s++)
                {
                    var g = At(Vector3.Lerp(a, b, s / (float)steps));
                    total++;
                    if (g == Ground.Road) road++;
                }
            }
            // A route with fewer than two points counts as no road.
            return total == 0 ? 0 : (float)road / total;
        }

        /// <summary>
        /// Shares ONE chance to change direction between EVERY NPC in the
        /// frame: only the first caller in a frame gets it.
        /// </summary>
        public static bool TryTakeTurn()
        {
            if (Time.frameCount == _lastFrame) return false;
            _lastFrame = Time.frameCount;
            return true;
        }

        // Picks where a wanderer is heading.
        //
        // The destination is first snapped onto the NavMesh (or else onto the
        // ground below it), and the route is computed BEFORE the NPC is
        // committed to it. A target that cannot be reached is thrown away and
        // a new one is tried; of the rest, the one crossing least road wins.
        public static Vector3? ChooseTarget(Vector3 from, float yaw)
        {
            Vector3? best = null;
            float bestCost = float.MaxValue;
            var path = new NavMeshPath();
            var pts = new List<Vector3>();
            // Each of ten tries heads within ±70° of the current yaw three times in four,
            // otherwise any way, at 6 to 16 m.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                float a = Random.value < 0.75f ? yaw + Random.Range(-70f, 70f)
                                               : Random.Range(0f, 360f);
                float d = Random.Range(6f, 16f);
                var cand = from + Quaternion.Euler(0, a, 0) * Vector3.forward * d;
                // The candidate is moved onto the NavMesh within three metres,
                // or, failing that, dropped onto the ground below it.
                bool onNavMesh = false;
                try
                {
                    if (NavMesh.SamplePosition(cand, out var probe, 3.0f, NavMesh.AllAreas))
                    { cand = probe.position; onNavMesh = true; }
                }
                catch { }
                if (!onNavMesh)
                {
                    // The ground is searched from 2 m above the candidate to 3 m below it. A try
                    // with no ground is dropped.
                    if (!Physics.Raycast(cand + Vector3.up * 2.0f, Vector3.down, out var dn,
                                         5.0f, ~0, QueryTriggerInteraction.Ignore)) continue;
                    cand = dn.point;
                }
                pts.Clear();
                pts.Add(from);

                if (onNavMesh)
                {
                    // If pathing throws, the route is scored as a straight line to the candidate.
                    try
                    {
                        var fromSnap = from;
                        // The start is snapped only if the NavMesh lies within 2 m, otherwise the
                        // raw position is used.
                        if (NavMesh.SamplePosition(from, out var snap, 2.0f, NavMesh.AllAreas))
                            fromSnap = snap.position;
                        if (!NavMesh.CalculatePath(fromSnap, cand, NavMesh.AllAreas, path)) continue;
                        // Partial or invalid routes are rejected, so only fully reachable targets
                        // compete.
                        if (path.status != NavMeshPathStatus.PathComplete) continue;
                        foreach (var c in path.corners) pts.Add(c);
                    }
                    catch { pts.Add(cand); }
                }
                else
                    pts.Add(cand);

                var g = At(cand);
                // Road share weighs up to 10 and a road destination adds 8. Up to 0.8 of jitter
                // breaks ties. For example, 20% road ending on walkway scores 2 to 2.8.
                float cost = RoadFraction(pts) * 10f + (g == Ground.Road ? 8f : 0f)
                           + Random.value * 0.8f;
                if (cost < bestCost) { bestCost = cost; best = cand; }
            }
            // Null when all ten tries failed.
            return best;
        }
    }
}
