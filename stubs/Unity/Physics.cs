// Stand-in for the Unity engine's physics (UnityEngine.Rigidbody, colliders, Physics): a
// non-kinematic body's velocity moves it each frame and forces change its velocity by their mode
// (mass 1, no gravity). There is no level geometry, so a raycast hits nothing.
namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public bool isKinematic;
        public float mass = 1f;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => velocity += Change(force, mode);
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => angularVelocity += Change(torque, mode);
        public void MovePosition(Vector3 target) => position = target;

        Vector3 Change(Vector3 f, ForceMode mode)
        {
            if (isKinematic) return Vector3.zero;
            switch (mode)
            {
                case ForceMode.Force: return f * (Time.deltaTime / mass);
                case ForceMode.Acceleration: return f * Time.deltaTime;
                case ForceMode.Impulse: return f / mass;
                default: return f;
            }
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        public Vector3 center = Vector3.zero;
    }

    public class SphereCollider : Collider
    {
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            return false;
        }

        internal static void Simulate(float dt)
        {
            foreach (var go in Engine.SceneObjects())
            {
                var rb = go.activeInHierarchy ? go.GetComponent<Rigidbody>() : null;
                // Only velocity moves a body: angularVelocity never turns it. Unity integrates
                // both at a fixed timestep rather than by the frame's deltaTime.
                if (rb != null && !rb.isKinematic && rb.velocity.sqrMagnitude > 0f) rb.position += rb.velocity * dt;
            }
        }
    }
}
