namespace DorlaLix.Core
{
    /// <summary>
    /// Outcome of loading a world's saved state.
    /// </summary>
    public enum LoadStatus
    {
        Loaded,
        Recovered,
        Fresh,         // no recorded save for this world
        Unsupported,
        Unreadable,
    }
}
