// Stands in for FishNet's NetworkBehaviour: a component that reads its state from the NetworkObject beside it.
using FishNet.Connection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FishNet.Object
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public bool IsSpawned => NetworkObject?.IsSpawned == true;
        public int ObjectId => NetworkObject?.ObjectId ?? -1;
        public bool IsServerInitialized => NetworkObject?.IsServerInitialized == true;
        public bool IsDeinitializing => NetworkObject?.IsDeinitializing == true;

        /// <summary>Networks <paramref name="go"/>: it gets an id and enters the spawned table (no replication to other processes).</summary>
        public void Spawn(GameObject go, NetworkConnection ownerConnection = null, Scene scene = default)
        {
            (go.GetComponent<NetworkObject>() ?? go.AddComponent<NetworkObject>()).Spawn();
        }
    }
}
