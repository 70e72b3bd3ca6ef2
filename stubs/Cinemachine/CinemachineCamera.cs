// Stand-in for the Cinemachine package (Unity.Cinemachine): a virtual camera keeps its targets and
// lens; a brain on an engine camera makes the live virtual camera on its channels track its Follow
// target's x and y, and puts the engine camera where that virtual camera is.
using UnityEngine;

namespace Unity.Cinemachine
{
    public struct LensSettings
    {
        public float OrthographicSize;
    }

    // One flag a channel; the example pairs virtual and engine cameras as (OutputChannels)(1 << i).
    [System.Flags]
    public enum OutputChannels
    {
        Default = 1
    }

    public class CinemachineCamera : MonoBehaviour
    {
        public Transform Follow;
        public Transform LookAt;
        public LensSettings Lens = new LensSettings { OrthographicSize = 5f };
        public OutputChannels OutputChannel = OutputChannels.Default;
    }

    public class CinemachineBrain : MonoBehaviour
    {
        public OutputChannels ChannelMask = (OutputChannels)(-1);

        // A virtual camera that is disabled, inactive or has no Follow moves nothing.
        void LateUpdate()
        {
            foreach (var vcam in FindObjectsByType<CinemachineCamera>(FindObjectsSortMode.None))
            {
                if (vcam.enabled && vcam.Follow != null && (vcam.OutputChannel & ChannelMask) != 0)
                {
                    Vector3 target = vcam.Follow.position;
                    vcam.transform.position = new Vector3(target.x, target.y, vcam.transform.position.z);
                    transform.position = vcam.transform.position;
                    return;
                }
            }
        }
    }
}
