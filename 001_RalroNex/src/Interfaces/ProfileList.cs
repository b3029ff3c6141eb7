/*
 * Holds horizontal and vertical profile lines with two integer distances.
 */
using System.Collections.Generic;

namespace RalroNex.Interfaces
{
    public class ProfileList
    {
        public int horizontalDistance;
        public int verticalDistance;
        /// <summary>
        /// Keys stay sorted ascending; Add throws on a duplicate key.
        /// </summary>
        public SortedList<int, Profile> horizontalLines;
        public SortedList<int, Profile> verticalLines;

        public ProfileList()
        {
            verticalLines = new SortedList<int, Profile>();
            horizontalLines = new SortedList<int, Profile>();
        }
    }
}
