using System;
using System.IO;
using RalroNex.Models.Enums;
using RalroNex.Resx;

namespace RalroNex.Services.Utils
{
    /// <summary>
    /// Profile file names are a direction prefix and a four-digit number: "p_r_0007" for a 2D
    /// (random) line, "p_h_0007" and "p_v_0007" for the horizontal and vertical lines of a 3D
    /// grid. The .rd7, .rad and side files of a profile share this base name.
    /// </summary>
    public static class ProfileNameHelper
    {
        private const string RandomPrefix = "p_r_";
        private const string HorizontalPrefix = "p_h_";
        private const string VerticalPrefix = "p_v_";

        /// <summary>
        /// Horizontal gives "p_h_", vertical "p_v_", any other direction "p_r_". For example,
        /// (Horizontal, 12) gives "p_h_0012".
        /// </summary>
        public static string GetProfileName(ProfileDirection direction, int profileNumber)
        {
            return GetPrefix(direction) + string.Format("{0:D4}", profileNumber);
        }

        /// <summary>
        /// The number of a profile name, file name or full path, for example 7 for
        /// "/x/p_r_0007.rd7". Returns 0 when the name has no number.
        /// </summary>
        public static int GetProfileNumber(string profileNameOrPath)
        {
            if (string.IsNullOrEmpty(profileNameOrPath))
            {
                return 0;
            }

            string name = Path.GetFileName(profileNameOrPath);
            // "p_r_0007.rd7" splits into ["p", "r", "0007", "rd7"].
            string[] parts = name.Split("_.".ToCharArray());
            if (parts.Length > 2 && int.TryParse(parts[2], out int number))
            {
                return number;
            }
            return 0;
        }

        /// <summary>
        /// The direction from the prefix of a profile name, file name or path. An unknown prefix
        /// gives Undefined.
        /// </summary>
        public static ProfileDirection GetProfileDirection(string profileNameOrPath)
        {
            if (string.IsNullOrEmpty(profileNameOrPath))
            {
                return ProfileDirection.Undefined;
            }

            string name = Path.GetFileName(profileNameOrPath).ToLowerInvariant();
            if (name.StartsWith(HorizontalPrefix, StringComparison.Ordinal))
            {
                return ProfileDirection.Horizontal;
            }
            if (name.StartsWith(VerticalPrefix, StringComparison.Ordinal))
            {
                return ProfileDirection.Vertical;
            }
            if (name.StartsWith(RandomPrefix, StringComparison.Ordinal))
            {
                return ProfileDirection.Random;
            }
            return ProfileDirection.Undefined;
        }

        /// <summary>
        /// Status bar text for the shown profile, for example "Profile 3/12". Without a profile
        /// (number 0 or less) the text is empty.
        /// </summary>
        public static string GetProfileNumberStatusBar(int profileNumber, int profileCount)
        {
            if (profileNumber <= 0)
            {
                return "";
            }
            if (profileCount <= 0)
            {
                return $"{AppResources.Profile} {profileNumber}";
            }
            return $"{AppResources.Profile} {profileNumber}/{profileCount}";
        }

        private static string GetPrefix(ProfileDirection direction)
        {
            switch (direction)
            {
                case ProfileDirection.Horizontal:
                    return HorizontalPrefix;
                case ProfileDirection.Vertical:
                    return VerticalPrefix;
                default:
                    return RandomPrefix;
            }
        }
    }
}
