// Stands in for FishNet's ManagedObjects: spawned network objects by object id.
using System.Collections.Generic;
using FishNet.Object;

namespace FishNet.Managing.Object
{
    public abstract class ManagedObjects
    {
        public Dictionary<int, NetworkObject> Spawned { get; } = new Dictionary<int, NetworkObject>();
    }
}
