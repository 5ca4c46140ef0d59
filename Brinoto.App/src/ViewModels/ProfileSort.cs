namespace Brinoto.App.ViewModels
{
    /// <summary>The order of the server list. Original keeps the service's order.</summary>
    public enum ProfileSort
    {
        Original,
        Latency,
        Name,
    }
}
