using RalroNex.Models;
using RalroNex.Services.Actors;
using System;

namespace RalroNex.Services.Messages
{
    /// <summary>
    /// Messages is sent when position has been calculated.
    /// </summary>
    public class MsgPosition : Message
    {
        /// <summary>
        /// Message Id.
        /// </summary>
        public const string MSG_GPS_POSITION_MESSAGE = "MsgPosition";

        /// <summary>
        /// Gets or sets PositionData.
        /// </summary>
        public PositionData positionData { get; set; }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="positionData"></param>
        public MsgPosition(PositionData positionData)
        {
            // Only a sender-less constructor exists, so Sender stays null unless it is assigned
            // later. The base constructor still sets Id and Timestamp.
            this.positionData = positionData;
        }
    }

    /// <summary>
    /// Sent when profile position has been changed calculated.
    /// </summary>
    public class MsgProfilePosition
    {
        /// <summary>
        /// Message id.
        /// </summary>
        public const string MSG_PROFILE_POSITION_MESSAGE = "MsgProfilePosition";

        /// <summary>
        /// Gets or sets ProfileId.
        /// </summary>
        public Guid profileId { get; set; }

        /// <summary>
        /// Gets or sets Position.
        /// </summary>
        public GpsPoint gpsPoint { get; set; }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="profileId"></param>
        /// <param name="gpsPoint"></param>
        public MsgProfilePosition(Guid profileId, GpsPoint gpsPoint)
        {
            // This class does not derive from Message, so it carries no Id, Timestamp or Sender.
            this.profileId = profileId;
            // The point is stored by reference, not copied.
            this.gpsPoint = gpsPoint;
        }
    }

    /// <summary>
    /// Message to redraw last position/ed loosing the color..
    /// </summary>
    public class MsgRedrawPositions : Message
    {
        /// <summary>
        /// Message id.
        /// </summary>
        public const string MSG_REDRAW_POSITIONS = "MsgRedrawPositions";

        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgRedrawPositions() : base()
        {
        }
    }
}
