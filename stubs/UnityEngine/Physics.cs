// Stand-in for the engine's physics: Rigidbody velocities and forces plainly integrated in each
// fixed step, colliders that hold their shape, gravity and layer names.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    public class Rigidbody : Component
    {
        private Vector3 acceleration;
        private Vector3 angularAcceleration;

        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        public Vector3 worldCenterOfMass { get { return transform.TransformPoint(centerOfMass); } }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: acceleration += force / mass; break;
                case ForceMode.Acceleration: acceleration += force; break;
                case ForceMode.Impulse: linearVelocity += force / mass; break;
                case ForceMode.VelocityChange: linearVelocity += force; break;
            }
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                // Torque is divided by mass here, whereas Unity divides it by the body's inertia
                // tensor.
                case ForceMode.Force: angularAcceleration += torque / mass; break;
                case ForceMode.Acceleration: angularAcceleration += torque; break;
                case ForceMode.Impulse: angularVelocity += torque / mass; break;
                case ForceMode.VelocityChange: angularVelocity += torque; break;
            }
        }

        /// <summary>
        /// The rotation is set at once, whereas Unity applies it during the next physics step.
        /// </summary>
        public void MoveRotation(Quaternion value) { rotation = value; }

        /// <summary>
        /// Bodies never sleep in this stub, so there is nothing to wake.
        /// </summary>
        public void WakeUp() { }

        /// <summary>
        /// Nothing collides here: bodies pass through colliders, unlike Unity.
        /// </summary>
        internal void Step(float deltaTime)
        {
            if (isKinematic) { acceleration = angularAcceleration = Vector3.zero; return; }
            linearVelocity += (acceleration + (useGravity ? Physics.gravity : Vector3.zero)) * deltaTime;
            linearVelocity *= Mathf.Clamp01(1f - linearDamping * deltaTime);
            angularVelocity += angularAcceleration * deltaTime;
            acceleration = angularAcceleration = Vector3.zero;
            transform.position += linearVelocity * deltaTime;
            float turn = angularVelocity.magnitude * deltaTime * Mathf.Rad2Deg;
            if (turn > 0f) transform.rotation = Quaternion.AngleAxis(turn, angularVelocity.normalized) * transform.rotation;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        internal static void Simulate(float deltaTime)
        {
            List<Rigidbody> bodies = GameObject.Live.Where(item => item.activeInHierarchy)
                .SelectMany(item => item.components.OfType<Rigidbody>()).ToList();
            foreach (Rigidbody body in bodies)
                if (body) body.Step(deltaTime);
        }
    }

    public static class LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "vehicle" };

        public static int NameToLayer(string layerName) { return System.Array.IndexOf(Names, layerName); }

    }
}
