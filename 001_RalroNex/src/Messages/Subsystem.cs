/*
 * Tags for the UDP service, file system, antenna and worker subsystems.
 */
#nullable enable

namespace RalroNex.Messages
{
    public enum Subsystem
    {
        UDPSERVICE,
        FILESYSTEM,
        ANTENNA,
        WORKERS
    }
}
