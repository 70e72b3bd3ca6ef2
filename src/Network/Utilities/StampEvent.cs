using System;
using UnityEngine;

namespace OverThrust.Network.Utilities
{
    /// <summary>
    /// A replacement of the StampEvent in the networked game, operates the same way but is serializable for RPC events.
    /// </summary>
    [System.Serializable]
    public class StampEvent
    {
        public Vector2 Position;
        public Vector2 Scale;

        public StampEvent(Vector2 position, Vector2 scale)
        {
            Position = position;
            Scale = scale;
        }
    }
}
