// Stand-in for UnityEngine's physics: box colliders, rigid bodies, layers and a real raycast
// against the world bounds of enabled colliders.
using System;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>Driving only: the box in the object's local space.</summary>
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // The world-space box around the transformed local box.
        public Bounds bounds
        {
            // Unity gives an empty box for a disabled collider or an inactive object. This getter
            // always builds the box from the transform.
            get
            {
                Matrix4x4 matrix = transform.localToWorldMatrix;
                Bounds world = new Bounds(matrix.MultiplyPoint3x4(center), Vector3.zero);
                foreach (Vector3 corner in new Bounds(center, size).Corners())
                {
                    world.Encapsulate(matrix.MultiplyPoint3x4(corner));
                }

                return world;
            }
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
    }

    public static class LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Player", "PhysGrabObject", "CollisionCheck" };

        public static int NameToLayer(string name) => Array.IndexOf(Names, name);

        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(layer => layer >= 0).Aggregate(0, (mask, layer) => mask | (1 << layer));
    }

    public static class Physics
    {
        // The nearest entry into the box of an enabled collider on the mask's layers; boxes that
        // hold the origin are passed over.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask)
        {
            hit = default;
            direction = direction.normalized;
            float nearest = maxDistance;
            bool found = false;
            foreach (GameObject obj in GameObject.all.Where(o => o.activeInHierarchy && (layerMask & (1 << o.layer)) != 0).ToList())
            {
                foreach (Collider collider in obj.GetComponents<Collider>().Where(c => c.enabled))
                {
                    // This stub tests the world-axis box around each collider, not the collider's
                    // real shape as Unity does. So a rotated collider is hit in the empty corners
                    // of that box.
                    Bounds box = collider.bounds;
                    float enter = float.NegativeInfinity;
                    float exit = float.PositiveInfinity;
                    int enterAxis = 0;
                    bool missed = false;
                    for (int axis = 0; axis < 3 && !missed; axis++)
                    {
                        if (MathF.Abs(direction[axis]) < 1e-6f)
                        {
                            missed = origin[axis] < box.min[axis] || origin[axis] > box.max[axis];
                            continue;
                        }

                        float t1 = (box.min[axis] - origin[axis]) / direction[axis];
                        float t2 = (box.max[axis] - origin[axis]) / direction[axis];
                        if (MathF.Min(t1, t2) > enter)
                        {
                            enter = MathF.Min(t1, t2);
                            enterAxis = axis;
                        }

                        exit = MathF.Min(exit, MathF.Max(t1, t2));
                    }

                    if (missed || enter < 0f || enter > exit || enter > nearest)
                    {
                        continue;
                    }

                    nearest = enter;
                    found = true;
                    float[] normal = new float[3];
                    normal[enterAxis] = -MathF.Sign(direction[enterAxis]);
                    hit = new RaycastHit { point = origin + direction * enter, normal = new Vector3(normal[0], normal[1], normal[2]) };
                }
            }

            return found;
        }
    }
}
