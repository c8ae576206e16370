// Stands in for FishNet's NetworkConnection: only the type of an owner argument that is passed as null.
namespace FishNet.Connection
{
    public class NetworkConnection
    {
    }
}
