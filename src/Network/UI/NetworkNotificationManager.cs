using System.Collections;
using OverThrust.Network.Utilities;
using TMPro;
using UnityEngine;

namespace OverThrust.Network.UI
{
    /// <summary>
    /// Shows one notification at a time in an on-screen text, coloured by its level; a newer
    /// message replaces the one shown.
    /// </summary>
    public class NetworkNotificationManager : MonoBehaviour
    {
        public static NetworkNotificationManager Instance;
        [SerializeField] private TMP_Text notificationText;
        private Coroutine notificationCoroutine;

        private void Awake()
        {
            Instance = this;
            notificationText.enabled = false;
        }

        public void DisplayNotification(Notification message, float fadeOut, float waitTime)
        {
            if (notificationCoroutine != null)
            {
                StopCoroutine(notificationCoroutine);
            }
            notificationCoroutine = StartCoroutine(ShowNotification(message, fadeOut, waitTime));
        }

        /// <summary>
        /// Keeps the message for waitTime seconds, then fades its alpha to zero over fadeOut
        /// seconds and hides it.
        /// </summary>
        private IEnumerator ShowNotification(Notification message, float fadeOut, float waitTime)
        {
            Color color = message.Level switch
            {
                Notification.NotificationLevel.KillCam => new Color(1f, 0.5f, 0f),
                Notification.NotificationLevel.Warning => Color.yellow,
                Notification.NotificationLevel.Error => Color.red,
                _ => Color.white
            };
            notificationText.text = message.Message;
            notificationText.color = color;
            notificationText.enabled = true;
            yield return new WaitForSeconds(waitTime);

            for (float elapsedTime = 0f; elapsedTime < fadeOut; elapsedTime += Time.deltaTime)
            {
                notificationText.color = new Color(color.r, color.g, color.b, 1f - elapsedTime / fadeOut);
                yield return null;
            }

            notificationText.enabled = false;
            notificationCoroutine = null;
        }
    }
}
