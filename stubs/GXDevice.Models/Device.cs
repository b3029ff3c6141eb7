// Stand-in for the antenna maker's GXDevice.Models library (not served here): only the values the
// app compares with what the comlib hands back: the SD-card status of SetSDCard (0 is a working
// card) and the internal GNSS lock of GetPPSLocked (1 is locked). The comlib stand-in
// (stubs/cu4com) always reports a working card.
namespace GXDevice.Models
{
    public static class Device
    {
        public enum SDCardWarning
        {
            NotPresent = 1,
            CannotWrite = 2
        }

        public enum antennaSatStatus : uint
        {
            NO_LOCK = 0,
            LOCK_OK = 1
        }
    }
}
