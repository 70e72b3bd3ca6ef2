/*
 * Carries a message and a severity level as one serializable value. Note that new Notification()
 * uses the struct's default constructor, so Message is null rather than the optional default.
 */
using OverThrust.Network.UI;
using OverThrust.Network.Managers;
using Fusion;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace OverThrust.Network.Utilities
{
    [Serializable]
    public struct Notification
    {
        public enum NotificationLevel
        {
            Notification,
            KillCam,
            Warning,
            Error,
        }

        public string Message;
        public NotificationLevel Level;

        public Notification(string message = "", NotificationLevel level = NotificationLevel.Notification)
        {
            Message = message;
            Level = level;
        }
    }
}
