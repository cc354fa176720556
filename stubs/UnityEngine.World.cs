// Stand-in for the rest of Unity's world that ForgeAudio reads: cameras, the application's focus (UnityEngine.CoreModule)
// and physics ray casts (UnityEngine.PhysicsModule). Colliders are axis-aligned boxes the host places; a ray is tested
// against each of them for real.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>A view into the scene; nothing is rendered.</summary>
    public sealed class Camera : Behaviour
    {
    }

    /// <summary>The application's state.</summary>
    public static class Application
    {
        /// <summary>Whether the game's window has the focus.</summary>
        public static bool isFocused { get; internal set; } = true;
    }

    /// <summary>A solid box around its transform's position.</summary>
    public sealed class Collider : Component
    {
        /// <summary>The box's extent along each axis.</summary>
        internal Vector3 size;
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide,
    }

    /// <summary>Where a ray met a collider.</summary>
    public struct RaycastHit
    {
        public Collider collider { get; internal set; }

        public float distance { get; internal set; }

        public Vector3 point { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>
        /// Casts a ray against the live colliders on the layers of <paramref name="layerMask"/>, up to
        /// <paramref name="maxDistance"/>; fills <paramref name="results"/> nearest first and returns how many it filled.
        /// A collider holding the origin is not hit, as in Unity.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results,
                                          float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero || results == null) return 0;
            List<RaycastHit> hits = new();
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if ((layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                Vector3 min = collider.transform.position - collider.size / 2, max = collider.transform.position + collider.size / 2;
                if (Enter(origin, dir, min, max) is float distance && distance <= maxDistance)
                    hits.Add(new RaycastHit { collider = collider, distance = distance, point = origin + dir * distance });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            int count = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        /// <summary>The slab test: the distance at which the ray enters the box, or null if it misses or starts inside.</summary>
        private static float? Enter(Vector3 origin, Vector3 dir, Vector3 min, Vector3 max)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            float[] o = { origin.x, origin.y, origin.z }, d = { dir.x, dir.y, dir.z };
            float[] lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
            for (int axis = 0; axis < 3; axis++)
            {
                if (d[axis] == 0)
                {
                    if (o[axis] < lo[axis] || o[axis] > hi[axis]) return null;
                    continue;
                }
                float t1 = (lo[axis] - o[axis]) / d[axis], t2 = (hi[axis] - o[axis]) / d[axis];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            return near <= far && near >= 0 ? near : null;
        }
    }
}

namespace StandIn
{
    public static partial class Host
    {
        /// <summary>The game's window gains or loses the focus.</summary>
        public static void Focus(bool focused) => UnityEngine.Application.isFocused = focused;

        /// <summary>Places a solid box of <paramref name="size"/> centred at <paramref name="center"/> on <paramref name="layer"/>.</summary>
        public static UnityEngine.Collider PlaceCollider(UnityEngine.Vector3 center, UnityEngine.Vector3 size, int layer)
        {
            UnityEngine.GameObject go = new("Collider") { layer = layer };
            go.transform.position = center;
            UnityEngine.Collider collider = go.AddComponent<UnityEngine.Collider>();
            collider.size = size;
            return collider;
        }
    }
}
