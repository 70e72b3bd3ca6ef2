/*
 * Shared static helpers for the networked game. They pick a free spawn point, turn stamp-event
 * lists to and from JSON, and send notifications. A notification goes either to every connected
 * player as UTF-8 JSON over the runner's reliable data channel, or to the local notification
 * manager.
 */
using System.Collections.Generic;
using Fusion;
using Newtonsoft.Json;
using OverThrust.Network.Managers;
using OverThrust.Network.UI;
using UnityEngine;
using ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling;

namespace OverThrust.Network.Utilities
{
    public static class Utils
    {
        public static Vector3 GetRandomSpawnPosition()
        {
            // Only these layers can block a spawn point.
            LayerMask spawnObstructionMask = LayerMask.GetMask("Default", "Destructible", "Indestructible");
            PolygonCollider2D spawnAreaCollider = GameObject.FindGameObjectWithTag("Area").GetComponent<PolygonCollider2D>();
            Bounds areaBounds = spawnAreaCollider.bounds;
        
            // Samples up to 20 points in the bounding box of the area's polygon, not the polygon
            // itself, so a point can fall outside the shape's outline; if every try is blocked it
            // returns the world origin.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                float x = Random.Range(areaBounds.min.x, areaBounds.max.x);
                float y = Random.Range(areaBounds.min.y, areaBounds.max.y);
                
                Vector3 randomPosition = new Vector3(x, y, 0);
                
                // Any non-trigger collider within 10 units on those layers rejects the point; an
                // empty result counts as free.
                Collider2D[] hitColliders = Physics2D.OverlapCircleAll(randomPosition, 10, spawnObstructionMask);

                // Trigger colliders are not solid, so a point that only overlaps triggers still
                // counts as free.
                if (System.Array.TrueForAll(hitColliders, hitCollider => hitCollider.isTrigger))
                {
                    return randomPosition;
                }
            
            }
            
            return Vector3.zero;
        }
        
        public static string SerializeStampEvents(List<StampEvent> stampEvents)
        {
            // Ignoring reference loops keeps objects that point back at each other from throwing
            // during serialization; the looping reference is skipped instead.
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            };
            return JsonConvert.SerializeObject(stampEvents, settings);
        }

        public static List<StampEvent> DeserializeStampEvents(string json)
        {
            return JsonConvert.DeserializeObject<List<StampEvent>>(json);
        }
        public struct NotificationMessage
        {
            public string Message;
            /// <summary>
            /// Notification level stored as its integer enum value so it can be written to JSON.
            /// </summary>
            public int Level;
        }
        public static void SendNotificationToAll(string message, Notification.NotificationLevel level = Notification.NotificationLevel.KillCam)
        {

            var notificationMessage = new NotificationMessage
            {
                Message = message,
                Level = (int)level
            };

            string jsonNotification = JsonConvert.SerializeObject(notificationMessage);
            byte[] byteStream = System.Text.Encoding.UTF8.GetBytes(jsonNotification);
            NetworkRunner runner = Object.FindFirstObjectByType<NetworkRunner>();
            // Each active player gets the same bytes by reliable delivery.
            foreach (PlayerRef player in runner.ActivePlayers)
            {
                runner.SendReliableDataToPlayer(player, byteStream);
            }
        }
        
        public static void SendNotification(Notification message, float fadeOut = 2, float waitTime = 2)
        {
            // With no manager present the notification is dropped and only an error is logged.
            if (NetworkNotificationManager.Instance != null)
            {
                NetworkNotificationManager.Instance.DisplayNotification(message, fadeOut, waitTime);
            }
            else
            {
                Debug.LogError("NotificationManager instance is null");
            }
        }
        
    }
}
