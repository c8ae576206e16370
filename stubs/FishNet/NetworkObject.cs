// Stands in for FishNet's NetworkObject: a GameObject's network id, entered in the client's spawned table while spawned.
using System;
using UnityEngine;

namespace FishNet.Object
{
    public class NetworkObject : MonoBehaviour
    {
        private static int _nextId;

        // Not serialized: a copy made by Instantiate starts unspawned, as in Unity.
        [field: NonSerialized] public int ObjectId { get; private set; } = -1;
        [field: NonSerialized] public bool IsSpawned { get; private set; }
        [field: NonSerialized] public bool IsServerInitialized { get; private set; }
        [field: NonSerialized] public bool IsDeinitializing { get; private set; }

        internal void Spawn()
        {
            if (IsSpawned) return;
            // Ids only count up here; FishNet reuses the ids of despawned objects.
            ObjectId = _nextId++;
            IsSpawned = true;
            IsServerInitialized = InstanceFinder.IsServerStarted;
            InstanceFinder.ClientManager?.Objects.Spawned.Add(ObjectId, this);
        }

        private void OnDestroy()
        {
            if (!IsSpawned) return;
            IsDeinitializing = true;
            IsSpawned = false;
            InstanceFinder.ClientManager?.Objects.Spawned.Remove(ObjectId);
        }
    }
}
