namespace RalroNex.Services.Filters
{
    /// <summary>
    /// Marks the trace filters. Each filter has its own Filter signature (extra parameters differ
    /// per filter), and callers use the concrete classes, so the interface declares no members.
    /// </summary>
    public interface IFilter
    {
    }
}
