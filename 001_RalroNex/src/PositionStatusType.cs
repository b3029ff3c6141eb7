/*
 * Lists position status codes, one of them negative.
 */
namespace RalroNex
{
    //  ReSharper disable InconsistentNaming
    public enum PositionStatusType
    {
        NotInUse = -1,
        /// <summary>
        /// Zero, so an unset value reads as Undefined.
        /// </summary>
        Undefined = 0,
        PositionInvalid = 1,
        PositionValid = 2,
        Unexpected = 99
    }
}
