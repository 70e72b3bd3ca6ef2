using OverThrust.Network.Managers;
using UnityEngine;

namespace OverThrust.Network.Utilities
{
    /// <summary>
    /// Room list entry that joins the room named by its child text.
    /// </summary>
    public class RoomListObject : MonoBehaviour
    {
        private NetworkManager nm;
        // Start is called before the first frame update
        void Start()
        {
            nm = FindFirstObjectByType<NetworkManager>();
        }

        public void JoinRoom()
        {
            // Get the text from the associated TMP component and join that room
            string text = GetComponentInChildren<TMPro.TMP_Text>().text;
            nm.JoinRoom(text);
        }
    }
}
