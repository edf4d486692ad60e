// Stand-in for the engine's navigation: the whole world is navmesh, paths are straight lines, agents walk them.
using System;
using System.Linq;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position { get; internal set; }
        public float distance { get; internal set; }
        public bool hit { get; internal set; }
    }

    public sealed class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>
        /// maxDistance and areaMask are ignored, and the hit is always at the source position with
        /// distance 0; Unity returns false when no navmesh point lies within maxDistance.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, hit = true };
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        // A path is the agent's own state of the moment: a copied agent starts without one.
        [NonSerialized] private Vector3[] _corners;
        [NonSerialized] private int _next;

        public float speed { get; set; } = 3.5f;
        public bool isStopped { get; set; }
        public bool isOnNavMesh => isActiveAndEnabled;
        public Vector3 nextPosition => transform.position;
        public bool hasPath => _corners != null;
        public Vector3 destination { get => hasPath ? _corners[_corners.Length - 1] : transform.position; set => SetDestination(value); }

        public float remainingDistance
        {
            get
            {
                if (!hasPath) return 0f;
                float d = 0f;
                Vector3 at = transform.position;
                for (int i = _next; i < _corners.Length; i++) { d += Vector3.Distance(at, _corners[i]); at = _corners[i]; }
                return d;
            }
        }

        /// <summary>
        /// The path is set within this call; in Unity it may be computed over later frames while
        /// pathPending is true.
        /// </summary>
        public bool SetDestination(Vector3 target)
        {
            var path = new NavMeshPath();
            return NavMesh.CalculatePath(transform.position, target, NavMesh.AllAreas, path) && SetPath(path);
        }

        public bool SetPath(NavMeshPath path)
        {
            if (path.status == NavMeshPathStatus.PathInvalid || path.corners.Length == 0) { ResetPath(); return false; }
            _corners = path.corners.ToArray();
            _next = 0;
            return true;
        }

        public void ResetPath() => _corners = null;

        public bool Warp(Vector3 newPosition)
        {
            ResetPath();
            transform.position = newPosition;
            return true;
        }

        /// <summary>Each frame, after Update: every agent with a path walks along it at its speed, facing its way.</summary>
        internal static void Walk()
        {
            foreach (NavMeshAgent agent in Live.OfType<NavMeshAgent>().ToList())
            {
                if (!agent.isActiveAndEnabled || agent.isStopped || !agent.hasPath) continue;
                Vector3 at = agent.transform.position, from = at;
                // The agent moves at full speed from the first frame and turns at once, with no
                // use of acceleration, angularSpeed or stoppingDistance as in Unity.
                float left = agent.speed * Time.deltaTime;
                while (left > 0f && agent._next < agent._corners.Length)
                {
                    Vector3 corner = agent._corners[agent._next];
                    float d = Vector3.Distance(at, corner);
                    if (d > left) { at = Vector3.MoveTowards(at, corner, left); break; }
                    at = corner;
                    left -= d;
                    agent._next++;
                }
                agent.transform.position = at;
                Vector3 way = new Vector3(at.x - from.x, 0f, at.z - from.z);
                if (way.sqrMagnitude > 1e-8f) agent.transform.rotation = Quaternion.LookRotation(way);
                if (agent._next >= agent._corners.Length) agent.ResetPath();
            }
        }
    }
}
