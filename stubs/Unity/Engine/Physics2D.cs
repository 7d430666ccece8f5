// Part of the stand-in for the Unity engine: 2D rigid bodies holding their values, moved by simple Euler steps in the loop.
namespace UnityEngine
{
    public enum ForceMode2D
    {
        Force,
        Impulse
    }

    public enum RigidbodyType2D
    {
        Dynamic,
        Kinematic,
        Static
    }

    public static class Physics2D
    {
        public static Vector2 gravity = new Vector2(0f, -9.81f);
    }

    public class Rigidbody2D : Component
    {
        public Vector2 velocity;
        /// <summary>Degrees per second about z.</summary>
        public float angularVelocity;
        public float gravityScale = 1f;
        public float mass = 1f;
        public float inertia = 1f;
        public RigidbodyType2D bodyType;
        public bool useFullKinematicContacts;
        private Vector2 force;
        private float torque;

        public bool isKinematic
        {
            get => bodyType == RigidbodyType2D.Kinematic;
            set => bodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic;
        }

        public void AddForce(Vector2 amount, ForceMode2D mode = ForceMode2D.Force)
        {
            if (mode == ForceMode2D.Impulse)
            {
                velocity += amount / mass;
            }
            else
            {
                force += amount;
            }
        }

        public void AddTorque(float amount, ForceMode2D mode = ForceMode2D.Force)
        {
            if (mode == ForceMode2D.Impulse)
            {
                angularVelocity += amount / inertia * Mathf.Rad2Deg;
            }
            else
            {
                torque += amount;
            }
        }

        /// <summary>
        /// This step applies only gravity, force and torque, with no collisions, drag or
        /// constraints, unlike Unity's physics step.
        /// </summary>
        internal void Integrate(float dt)
        {
            if (bodyType == RigidbodyType2D.Dynamic)
            {
                velocity += (Physics2D.gravity * gravityScale + force / mass) * dt;
                angularVelocity += torque / inertia * Mathf.Rad2Deg * dt;
            }
            force = Vector2.zero;
            torque = 0f;
            if (bodyType != RigidbodyType2D.Static)
            {
                transform.position += (Vector3)(velocity * dt);
                transform.rotation = transform.rotation * Quaternion.Euler(0f, 0f, angularVelocity * dt);
            }
        }
    }
}
