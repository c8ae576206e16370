// Stands in for FishNet's InstanceFinder: the network state a host sets for the running world.
using FishNet.Managing.Client;

namespace FishNet
{
    public static class InstanceFinder
    {
        public static bool IsServerStarted { get; set; }
        public static bool IsClientStarted { get; set; }
        public static ClientManager ClientManager { get; set; }
    }
}
