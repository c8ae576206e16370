// Stands in for FishNet's ClientManager: holds the client's table of spawned objects.
using UnityEngine;

namespace FishNet.Managing.Client
{
    public class ClientManager : MonoBehaviour
    {
        public ClientObjects Objects { get; } = new ClientObjects();
    }

    public class ClientObjects : FishNet.Managing.Object.ManagedObjects
    {
    }
}
