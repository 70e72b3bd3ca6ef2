using UnityEngine;

namespace OverThrust.Local.Player
{
    /// <summary>
    /// Holds a layer mask for layers whose collisions are meant to be ignored.
    /// </summary>
    public class IgnoreCollision : MonoBehaviour
    {
        [SerializeField] private LayerMask ignoreCollisionMask; // Set this to include layers you want to ignore

        private void Start()
        {
        }
    }
}
