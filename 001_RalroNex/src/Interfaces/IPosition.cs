/*
 * Declares vector arithmetic on an X, Y, Z position; each arithmetic method returns a Position
 * instead of void.
 */
#nullable enable


namespace RalroNex.Interfaces
{
    /// <summary>
    /// Cartesian position in 3D space
    /// </summary>
    public interface IPosition
    {
        double X { get; set; }

        double Y { get; set; }

        double Z { get; set; }

        Models.Position Copy();

        Models.Position Multiply(double val);

        Models.Position Add(Models.Position pos);

        double XYDistanceTo(Models.Position pos);

        double Norm();
    }
}
