/*
 * Sets the attached object's rotation to the fixed Euler angle (0, 1, 0) in Update, FixedUpdate
 * and LateUpdate, overwriting any rotation set elsewhere at each of those points.
 */
namespace OverThrust.Global
{
    using UnityEngine;
        
    public class CameraHandler : MonoBehaviour
    {
        void Update()
        {
            transform.rotation = Quaternion.Euler(0, 1, 0);
        }
    
        void FixedUpdate()
        {
            transform.rotation = Quaternion.Euler(0, 1, 0);
        }
        
        void LateUpdate()
        {
            transform.rotation = Quaternion.Euler(0, 1, 0);
        }
    }
}
