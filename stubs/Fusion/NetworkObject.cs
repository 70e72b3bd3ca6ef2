// Stand-in for the networking SDK's NetworkObject and NetworkBehaviour: plain components of the shared world.
using UnityEngine;

namespace Fusion
{
    public class NetworkObject : MonoBehaviour
    {
        [System.NonSerialized] NetworkRunner runner;
        [System.NonSerialized] bool spawned;

        // A spawned object keeps its runner; a scene object belongs to the scene's running runner.
        public NetworkRunner Runner => spawned ? runner : NetworkRunner.SceneRunner;
        [field: System.NonSerialized] public PlayerRef InputAuthority { get; private set; }
        public PlayerRef StateAuthority => Live ? Runner.SessionInfo.Runners[0].LocalPlayer : default;
        public bool HasInputAuthority => Live && InputAuthority == Runner.LocalPlayer;
        public bool HasStateAuthority => Live && Runner.IsServer;
        bool Live => Runner != null && Runner.IsRunning;

        internal void Spawned(NetworkRunner by, PlayerRef inputAuthority)
        {
            runner = by;
            spawned = true;
            InputAuthority = inputAuthority;
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        [System.NonSerialized] NetworkObject obj;

        // Kept once found, as the SDK keeps the object it was attached to, a despawned one too.
        public NetworkObject Object => obj ??= GetComponentInParent<NetworkObject>();
        public NetworkRunner Runner => Object != null ? Object.Runner : null;
        public bool HasInputAuthority => Object != null && Object.HasInputAuthority;
        public bool HasStateAuthority => Object != null && Object.HasStateAuthority;

        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
    }
}
