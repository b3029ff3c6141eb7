namespace RalroNex.ViewModels.Utils
{
    /// <summary>
    /// Bit flags for a data poll; both kinds at once give 3.
    /// </summary>
    public enum DataPoll : uint
    {
        NoDataAvailable = 0,  /**< No data available flag. */
        DatacollectPollTracedata = 1,  /**< Trace data available. */
        DatacollectPollAdddata = 2,  /**< Aux data available. */
        /// <summary>
        /// Combined value 1 | 2 = 3, meaning trace and aux data are both present.
        /// </summary>
        DatacollectPollTracedataAdddata = DatacollectPollTracedata | DatacollectPollAdddata,  /**< Trace data and aux data available. */
    }
}
