namespace Westwind.WebConnection
{
    /// <summary>
    /// How the COM pool picks an instance: the first free one or the next in turn.
    /// </summary>
    public enum ComServerLoadingModes
    {
        LoadBased,
        RoundRobin
    }
}
