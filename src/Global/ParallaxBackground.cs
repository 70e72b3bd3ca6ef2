using UnityEngine;

namespace OverThrust.Global
{
    /// <summary>
    /// Moves this object by a fraction of each frame's camera movement on x and y, which makes a
    /// parallax layer.
    /// </summary>
    public class ParallaxBackground : MonoBehaviour
    {
        public Transform cameraTransform;
        public float parallaxEffectMultiplier;
        private Vector3 lastCameraPosition;

        void Start()
        {
            // Any camera set in the inspector is replaced by the main camera.
            cameraTransform = Camera.main.transform;
            lastCameraPosition = cameraTransform.position;
        }

        /// <summary>
        /// With a multiplier of 0.5, a camera step of 2 units moves the layer 1 unit.
        /// </summary>
        void LateUpdate()
        {
            Vector3 deltaMovement = cameraTransform.position - lastCameraPosition;
            transform.position += new Vector3(deltaMovement.x * parallaxEffectMultiplier, deltaMovement.y * parallaxEffectMultiplier, 0);
            lastCameraPosition = cameraTransform.position;
        }
    }
}
