// Stand-in for the engine's physics: flat ground at y = 0, colliders, bodies and layers.
using System;

namespace UnityEngine
{
    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    /// <summary>The world is flat ground facing up at y = 0; no collider stands in a ray's way.</summary>
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            if (d.y >= 0f || origin.y < 0f) return false;
            float distance = origin.y / -d.y;
            if (distance > maxDistance) return false;
            hitInfo = new RaycastHit { point = new Vector3(origin.x + d.x * distance, 0f, origin.z + d.z * distance), normal = Vector3.up, distance = distance };
            return true;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers)
            => Raycast(start, end - start, out _, Vector3.Distance(start, end), layerMask);
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
    }

    public struct LayerMask
    {
        // The engine's own layers; the game names the rest in its project settings.
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null };

        public int value { get; set; }
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };

        /// <summary>The game's project settings: names one of the 32 layers.</summary>
        public static void NameLayer(int layer, string name) => Names[layer] = name;
        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(Names, layerName);
    }
}
