#nullable enable

namespace RalroNex
{
    /// <summary>
    /// Versions of the sync process
    /// </summary>
    public enum SyncStates
    {
        /// <summary>
        /// Sync state not set yet
        /// </summary>
        NOTSET = 0,
        /// <summary>
        /// Sync mode searches for a sync connection on 10024 and performs other preparatino steps
        /// </summary>
        SEARCH = 1,
        /// <summary>
        /// Execution of traces
        /// </summary>
        SYNC = 2,
        /// <summary>
        /// Sync mode has been prepared
        /// </summary>
        READY = 3,
        /// <summary>
        /// Sync mode is finished
        /// </summary>
        FINISHED = 4,
        /// <summary>
        /// Sync mode finished with an error (e.g. cannot find antenna on 10024).
        /// </summary>
        FINISHED_ERROR = 5
    }

    /// <summary>
    /// ObnevanApiStartMeasurement response indicates the technical result of the execution
    /// while SYNCRESP indicates the actual result of the measurement session. The latter 
    /// is sent via ObnevanApiSyncCallback. 
    /// </summary>
    public enum SyncResponse
    {
        /// <summary>
        /// Undefined
        /// </summary>
        Undefined = -4,
        /// <summary>
        /// Measurement is completed
        /// </summary>
        Completed = 0,
        /// <summary>
        /// Measurement is not completed
        /// </summary>
        Incomplete = -1,
        /// <summary>
        /// Measurement has been cancelled
        /// </summary>
        Cancelled = -2,
        /// <summary>
        /// Measurement stopped abnormally
        /// </summary>
        ExceptionThrown = -3
    }
}
