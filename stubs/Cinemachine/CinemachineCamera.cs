// Stand-in for the Cinemachine package (Unity.Cinemachine): a virtual camera that keeps its targets
// and lens; it moves no real camera.
using UnityEngine;

namespace Unity.Cinemachine
{
    public struct LensSettings
    {
        public float OrthographicSize;
    }

    public class CinemachineCamera : MonoBehaviour
    {
        public Transform Follow;
        public Transform LookAt;
        public LensSettings Lens = new LensSettings { OrthographicSize = 5f };
    }
}
