/*
 * ErrorCodes and NetStatus split general errors from network send results, while StatusCodes
 * merges both. Zero means success in each of the three. In StatusCodes several names share one
 * value, for example ErrorSocket and NetErrSend at -1.
 */
namespace RalroNex.ViewModels.Utils
{
    public enum ErrorCodes : int
    {
        StatusError = 2,
        GeneralError = 1,
        ErrorMeaSamples = 4096,/* ERR_CH1_MEAS_SAMPLES_FLAGS|ERR_CH2_MEAS_SAMPLES_FLAGS     */
        ErrorDataReadTimeout = 8704,/*Segger_EndErrordet read_task_cb:_read_data               */

        /* Generic error codes */
        NoError = 0,
        ErrorSocket = -1,
        ErrorInitMiracom = -2,
        ErrorInitMiracomRunning = -3,
        ErrorInvalidArg = -7,
    };

    public enum NetStatus : int
    {
        NetSendOk          = 0,
        NetNoAnswer        = 733,
        NetErrSend         = -1,
        NetArgError        = -3,
        NetErrResp         = -4,
        NetErrNotCreated   = -5,
        NetErrNotConnected = -6
    };

    public enum StatusCodes : int
    {
        NoError = 0,
        ErrorSocket = -1,
        ErrorInitMiracom = -2,
        ErrorInitMiracomRunning = -3,
        ErrorInvalidArg = -7,

        /// <summary>
        /// NetSendOk equals NoError, and NetArgError equals ErrorInitMiracomRunning at -3, so
        /// ToString on such a value may return either name.
        /// </summary>
        NetSendOk = 0,
        NetNoAnswer = 733,
        NetErrSend = -1,
        NetArgError = -3,
        NetErrResp = -4,
        NetErrNotCreated = -5,
        NetErrNotConnected = -6,

        /// <summary>
        /// StatusError is 10 here but 2 in ErrorCodes, so casting ErrorCodes.StatusError to
        /// StatusCodes gives 2, not this member.
        /// </summary>
        StatusError = 10,

        FileReadingError = -10,
    };

}
