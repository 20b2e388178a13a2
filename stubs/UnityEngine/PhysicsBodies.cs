// Stand-in for the engine (Unity): rigid bodies, joints and collisions, which hold their settings and simulate nothing.
namespace UnityEngine
{
    public enum RigidbodyInterpolation { None, Interpolate }
    public enum RigidbodyConstraints { None }
    public enum CollisionDetectionMode { Discrete, ContinuousDynamic }
    public enum ForceMode { Force, Acceleration, VelocityChange }

    public partial class Rigidbody : Component
    {
        public float mass = 1f;
        public float linearDamping;
        public float angularDamping = 0.05f;
        public bool isKinematic;
        public bool useGravity = true;
        public bool detectCollisions = true;
        private Vector3 m_linearVelocity;
        private Vector3 m_angularVelocity;
        public Vector3 centerOfMass;                         // in the body's own space
        public Vector3 inertiaTensor = Vector3.one;
        public Quaternion inertiaTensorRotation = Quaternion.identity;
        public RigidbodyInterpolation interpolation;
        public RigidbodyConstraints constraints;
        public CollisionDetectionMode collisionDetectionMode;
        public float maxAngularVelocity = 7f;
        public float maxDepenetrationVelocity = float.PositiveInfinity;
        public float maxLinearVelocity = float.PositiveInfinity;
        public float sleepThreshold = 0.005f;
        public int solverIterations = 6;
        public int solverVelocityIterations = 1;
        public bool sleeping;                                // nothing puts it to sleep here but whoever sets this

        public Vector3 position
        {
            get => transform.position;
            // In this stub the transform moves at once; in Unity, setting Rigidbody.position moves
            // the body and the transform follows only after the next physics step. The rotation
            // setter below does the same here.
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        // Its speed and spin: properties, as the engine has them, so a patch on a setter sees every caller.
        public Vector3 linearVelocity
        {
            get => m_linearVelocity;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set => m_linearVelocity = value;
        }

        public Vector3 angularVelocity
        {
            get => m_angularVelocity;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set => m_angularVelocity = value;
        }

        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        public bool IsSleeping()
        {
            return sleeping;
        }

        public void WakeUp()
        {
            sleeping = false;
        }

        // The velocity of a world point carried by the body: linear plus the spin about the centre of mass.
        public Vector3 GetPointVelocity(Vector3 worldPoint)
        {
            return linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);
        }

        // Changes the velocity at once, as one fixed step of the force would.
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic)
            {
                return;
            }
            switch (mode)
            {
                case ForceMode.Force:
                    linearVelocity += force / mass * Time.fixedDeltaTime;
                    break;
                case ForceMode.Acceleration:
                    linearVelocity += force * Time.fixedDeltaTime;
                    break;
                case ForceMode.VelocityChange:
                    linearVelocity += force;
                    break;
            }
            sleeping = false;
        }

        // The tensor of a solid box of the body's mass filling its colliders' bounds, in world axes.
        public void ResetInertiaTensor()
        {
            inertiaTensorRotation = Quaternion.identity;
            bool any = false;
            Bounds all = default;
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (c == null || !c.TryGetWorldBounds(out Bounds b))
                {
                    continue;
                }
                if (!any)
                {
                    all = b;
                    any = true;
                }
                else
                {
                    all.Encapsulate(b);
                }
            }
            if (!any)
            {
                inertiaTensor = Vector3.one;
                return;
            }
            Vector3 s = all.size;
            float k = mass / 12f;
            inertiaTensor = new Vector3(k * (s.y * s.y + s.z * s.z), k * (s.x * s.x + s.z * s.z), k * (s.x * s.x + s.y * s.y));
        }
    }

    public enum ConfigurableJointMotion { Limited, Free }
    public enum JointProjectionMode { None }

    public partial struct SoftJointLimit
    {
        public float limit;
        public float contactDistance;
    }

    public partial struct SoftJointLimitSpring
    {
        public float spring;
        public float damper;
    }

    public partial class Joint : Component
    {
        public Rigidbody connectedBody;
        public Vector3 anchor;
        public Vector3 connectedAnchor;
        public bool autoConfigureConnectedAnchor = true;
        public Vector3 axis = Vector3.right;
        public bool enablePreprocessing = true;
        public Vector3 currentForce;                         // nothing pulls on it here
    }

    public partial class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion = ConfigurableJointMotion.Free;
        public SoftJointLimit linearLimit;
        public SoftJointLimitSpring linearLimitSpring;
        public JointProjectionMode projectionMode;
    }

    public partial class CharacterJoint : Joint
    {
        public Vector3 swingAxis = Vector3.up;
        public SoftJointLimit lowTwistLimit;
        public SoftJointLimit highTwistLimit;
        public SoftJointLimit swing1Limit;
        public SoftJointLimit swing2Limit;
        public SoftJointLimitSpring twistLimitSpring;
        public SoftJointLimitSpring swingLimitSpring;
        public bool enableProjection;
        public float projectionDistance = 0.1f;
        public float projectionAngle = 180f;
    }

    public partial struct ContactPoint
    {
        public Collider thisCollider;
    }

    // What a collision message carries. Nothing raises these here but whoever builds one.
    public partial class Collision
    {
        public Collider collider;                            // the other collider
        public Vector3 impulse;
        public Vector3 relativeVelocity;
        public ContactPoint[] contacts = new ContactPoint[0];

        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public int contactCount => contacts != null ? contacts.Length : 0;

        public ContactPoint GetContact(int index)
        {
            return contacts[index];
        }
    }
}
