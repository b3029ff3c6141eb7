/*
 * Extends a three-coordinate position with a timestamp and a fix level. Callers can make a
 * field-by-field copy or convert back to a plain position.
 */
namespace RalroNex.Models
{
    public class PositionWithTime : Position
    {
        public long Timestamp { get; set; }

        public int FixLevel { get; set; }

        public PositionWithTime Copy()
        {
            return new PositionWithTime()
            {
                X = X,
                Y = Y,
                Z = Z,
                Timestamp = Timestamp,
                FixLevel = FixLevel
            };
        }

        /// <summary>
        /// The returned Position keeps only X, Y and Z, so Timestamp and FixLevel are lost.
        /// </summary>
        public Position AsPosition()
        {
            return new Position()
            {
                X = X,
                Y = Y,
                Z = Z
            };
        }
    }
}
