using System;
using System.Globalization;

namespace RalroNex.Utils
{
    /// <summary>
    /// A point or offset in X/Y/Z: the GPS antenna offset (metres) and screen positions of movable
    /// menus. ToString gives the text stored as GPS OFFSET in the .rad header, and Decode reads it
    /// back.
    /// </summary>
    public class Geometry
    {
        public float XPos { get; set; }
        public float YPos { get; set; }
        public float ZPos { get; set; }

        /// <summary>
        /// Three invariant numbers separated by spaces, for example "0.150 -0.300 0.000". The .rad
        /// reader splits a header line at ':', so the text holds no ':'.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:0.000} {1:0.000} {2:0.000}", XPos, YPos, ZPos);
        }

        /// <summary>
        /// Reads the text written by ToString. Separators may be spaces, tabs or ';', and a value
        /// may carry a name such as "X=0.1". Z may be left out. Returns null for an empty or
        /// unreadable text.
        /// </summary>
        public static Geometry Decode(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            string[] parts = text.Split(new[] { ' ', '\t', ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || parts.Length > 3)
            {
                return null;
            }

            float[] values = new float[3];
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                int eq = part.IndexOf('=');
                if (eq >= 0)
                {
                    part = part.Substring(eq + 1);
                }
                if (!float.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                {
                    return null;
                }
            }

            return new Geometry { XPos = values[0], YPos = values[1], ZPos = values[2] };
        }
    }
}
