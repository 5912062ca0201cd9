/*
 * Stand-in for the Unity engine's physics queries and navigation, written from what src/ calls.
 * The level is solid axis-aligned boxes; the top face of a walkable box is a navmesh island.
 * Layer masks are accepted and ignored: every box counts.
 */
using System.Linq;
using UnityEngine.AI;

namespace UnityEngine {
    /// <summary>
    /// A solid box of the level, in world space.
    /// </summary>
    public sealed class BoxCollider : Collider {
        public Vector3 center, size;
        public bool walkable;
        internal Vector3 min => center - size / 2f;
        internal Vector3 max => center + size / 2f;
        public Vector3 ClosestPoint(Vector3 position) => new Vector3(System.Math.Clamp(position.x, min.x, max.x), System.Math.Clamp(position.y, min.y, max.y), System.Math.Clamp(position.z, min.z, max.z));
        internal static BoxCollider[] Solid => Object.FindObjectsOfType<BoxCollider>().Where(b => b.enabled).ToArray();
    }

    public enum QueryTriggerInteraction { Ignore }
    public struct RaycastHit {
        public Vector3 point;
    }

    public static class Physics {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) {
            hitInfo = default;
            direction = direction.normalized;
            float nearest = float.MaxValue;
            foreach(var box in BoxCollider.Solid) {
                // Slab test: the ray is inside the box between the largest entry and the smallest
                // exit over the three axes.
                float enter = 0f, exit = maxDistance;
                for(int axis = 0; axis < 3 && enter <= exit; axis++) {
                    if(Mathf.Abs(direction[axis]) < 1e-6f) {
                        if(origin[axis] < box.min[axis] || origin[axis] > box.max[axis]) exit = -1f;
                        continue;
                    }
                    float a = (box.min[axis] - origin[axis]) / direction[axis], b = (box.max[axis] - origin[axis]) / direction[axis];
                    enter = Mathf.Max(enter, Mathf.Min(a, b)); exit = Mathf.Min(exit, Mathf.Max(a, b));
                }
                if(enter <= exit && enter < nearest) { nearest = enter; hitInfo = new RaycastHit { point = origin + direction * enter }; }
            }
            return nearest != float.MaxValue;
        }
        public static bool Linecast(Vector3 start, Vector3 end) => Raycast(start, end - start, out _, Vector3.Distance(start, end), -1, QueryTriggerInteraction.Ignore);
        /// <summary>
        /// Tests points along the axis, close enough together for the short capsules asked for.
        /// </summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) {
            var boxes = BoxCollider.Solid;
            for(int i = 0; i <= 8; i++) {
                Vector3 point = start + (end - start) * (i / 8f);
                if(boxes.Any(b => Vector3.Distance(b.ClosestPoint(point), point) <= radius)) return true;
            }
            return false;
        }
        /// <summary>
        /// Line of sight: within range, within width degrees of the viewer's forward, and no box
        /// between.
        /// </summary>
        public static bool Sees(Vector3 eye, Vector3 forward, Vector3 position, float width, int range) => Vector3.Distance(eye, position) < range && Vector3.Angle(forward, position - eye) <= width && !Linecast(eye, position);
    }
}

namespace UnityEngine.AI {
    public struct NavMeshHit {
        public Vector3 position;
    }
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public sealed class NavMeshPath {
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh {
        public const int AllAreas = -1;
        static System.Collections.Generic.IEnumerable<BoxCollider> Islands => BoxCollider.Solid.Where(b => b.walkable);
        /// <summary>
        /// The point of an island's top face nearest to a position.
        /// </summary>
        internal static Vector3 Top(BoxCollider island, Vector3 position) { var point = island.ClosestPoint(position); point.y = island.max.y; return point; }
        /// <summary>
        /// The island a point stands on, or null off the navmesh.
        /// </summary>
        internal static BoxCollider IslandAt(Vector3 position) => Islands.FirstOrDefault(i => Vector3.Distance(Top(i, position), position) < 0.05f);

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) {
            hit = default;
            var nearest = Islands.Select(i => Top(i, sourcePosition)).OrderBy(p => Vector3.Distance(p, sourcePosition)).Cast<Vector3?>().FirstOrDefault();
            if(nearest == null || Vector3.Distance(nearest.Value, sourcePosition) > maxDistance) return false;
            hit.position = nearest.Value;
            return true;
        }
        /// <summary>
        /// A path is complete when both ends lie on one island, else partial; none starts off the
        /// navmesh.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path) {
            var from = IslandAt(sourcePosition);
            path.status = from == null ? NavMeshPathStatus.PathInvalid : from == IslandAt(targetPosition) ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return from != null;
        }
    }

    /// <summary>
    /// Walks straight toward its destination at its speed, within its island, and faces where it
    /// walks.
    /// </summary>
    public sealed class NavMeshAgent : MonoBehaviour {
        public float speed = 3.5f;
        Vector3? destination;
        public bool isOnNavMesh => NavMesh.IslandAt(transform.position) != null;
        public bool SetDestination(Vector3 target) {
            if(!isOnNavMesh) return false;
            destination = target;
            return true;
        }
        public void ResetPath() => destination = null;
        public bool Warp(Vector3 newPosition) {
            if(NavMesh.IslandAt(newPosition) == null) return false;
            transform.position = newPosition; destination = null;
            return true;
        }
        public override void Update() {
            var island = NavMesh.IslandAt(transform.position);
            if(destination == null || island == null || speed <= 0f) return;
            Vector3 toTarget = NavMesh.Top(island, destination.Value) - transform.position;
            transform.position += toTarget.normalized * Mathf.Min(speed * Time.deltaTime, toTarget.magnitude);
            toTarget.y = 0f;
            if(toTarget.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(toTarget);
        }
    }
}
