// Stand-in for the Unity engine's 2D physics data objects: hinge joint, physics material, platform effector (no simulation).
namespace UnityEngine
{
    public class HingeJoint2D : Behaviour
    {
        public Rigidbody2D connectedBody;
    }

    public class PhysicsMaterial2D : Object
    {
    }

    public class PlatformEffector2D : Behaviour
    {
    }
}
