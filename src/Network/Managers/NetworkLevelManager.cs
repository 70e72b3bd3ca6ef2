/*
 * Keeps the destructible level's cuts in step across the session. A cut reaches every client
 * through an RPC that stamps the configured texture into the level. Cuts listed in stampEvents can
 * be replayed or published to the session's custom properties in chunks, and ResetRoom clears that
 * list and rebuilds the level sprite.
 */
using System.Collections.Generic;
using Destructible2D;
using Fusion;
using OverThrust.Network.Utilities;
using UnityEngine;

namespace OverThrust.Network.Managers
{
    public class NetworkLevelManager : NetworkBehaviour
    {
        /// <summary>
        /// Recorded cuts; SpawnPlayer replays them for a client that is spawning.
        /// </summary>
        public List<StampEvent> stampEvents = new List<StampEvent>();
        [SerializeField] private string stampTexturePath;
        [SerializeField] private D2dDestructibleSprite destructibleLevel;
        
        private NetworkManager networkManager;
        
        private void Awake()
        {
            networkManager = FindFirstObjectByType<NetworkManager>();
        }
        
        // Sent by whichever machine made the cut or replays the recorded ones on joining.
        [Rpc(sources: RpcSources.All, targets: RpcTargets.All)]
        public void RPC_SyncDestruction(Vector2 position, Vector2 scale)
        {
            SyncDestructionInternal(position, scale);
        }

        public void SyncDestruction(Vector2 position, Vector2 scale)
        {
            RPC_SyncDestruction(position, scale);
            
        }

        /// <summary>
        /// Loads the stamp texture from Resources on every call and hands D2dStamp.All a cut at the
        /// given position and scale, with no rotation and no filter object.
        /// </summary>
        private void SyncDestructionInternal(Vector2 position, Vector2 scale)
        {
            Texture2D stampTexture = Resources.Load<Texture2D>(stampTexturePath);
            D2dShape shape = new D2dShape(null, stampTexture);
            D2dDestructible.PaintType paintType = D2dDestructible.PaintType.Cut;
            float angle = 0;
            Color color = Color.white;
            int priority = -1;
            D2dDestructible filter = null;
            D2dStamp.All(paintType, position, scale, angle, shape, color, priority, filter);
        }
        
        public void ResetRoom()
        {
            stampEvents.Clear();
            destructibleLevel.Rebuild();
        }
        
        /// <summary>
        /// Publishes the list 50 events per property, each chunk in its own UpdateCustomProperties
        /// call: 120 events give chunks 0–49, 50–99 and 100–119. Each key combines realtime seconds
        /// with a random number from 10000 to 99998.
        /// </summary>
        public void UpdateRoomPropertiesWithStampEvents()
        {
            const int chunkSize = 50;

            for (int i = 0; i < stampEvents.Count; i += chunkSize)
            {
                var chunk = stampEvents.GetRange(i, Mathf.Min(chunkSize, stampEvents.Count - i));
                string time = Time.realtimeSinceStartup.ToString();
                string serializedChunk = Utils.SerializeStampEvents(chunk);
                string chunkKey = $"StampEvents_Chunk_{time}_{Random.Range(10000, 99999)}";
                var customProps = new System.Collections.Generic.Dictionary<string, SessionProperty> { { chunkKey, serializedChunk } };
                networkManager.GetComponent<NetworkRunner>().SessionInfo.UpdateCustomProperties(customProps);
            }
        }
    }
}
