/*
 * Describes a measuring wheel that System.Text.Json reads and writes under lower-case names: its
 * name, resolution, calibration, direction and a custom flag.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace RalroNex.Models
{
    public class Wheel
    {
        [JsonPropertyNameAttribute("name")]
        public string Name { get; set; }
        [JsonPropertyNameAttribute("resolutionticks360")]
        public int ResolutionTicks360 { get; set; }
        [JsonPropertyNameAttribute("calibration")]
        public double Calibration { get; set; }
        [JsonPropertyNameAttribute("direction")]
        public int Direction { get; set; }
        [JsonPropertyNameAttribute("custom")]
        public bool Custom { get; set; }
        /// <summary>
        /// Wheels built through this constructor are always marked Custom.
        /// </summary>
        public Wheel(string name, int resolution, double calibration, int direction)
        {
            Name = name;
            ResolutionTicks360 = resolution;
            Calibration = calibration;
            Direction = direction;
            Custom = true;
        }
        /// <summary>
        /// Equality and hash use Name alone, so two wheels with the same name but different
        /// calibration are equal and collide in sets and dictionaries.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            Wheel wheelObj = obj as Wheel;
            if (wheelObj == null)
            {
                return false;
            }

            return Equals(wheelObj);
        }

        public bool Equals(Wheel other)
        {
            if (other == null) return false;
            // Name must be non-null here and in GetHashCode.
            return Name.Equals(other.Name);
        }
        public override int GetHashCode() => Name.GetHashCode();
    }
}
