/*
 * Adds extension helpers that convert angles between degrees and radians, and an insert that keeps
 * a list ordered by a named property.
 */
using RalroNex.Services.Utils;
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace RalroNex.Utils
{
    public static class Extensions
    {
        const double _degreesToRadians = Math.PI / 180.0;
        const double _radiansToDegrees = 180.0 / Math.PI;

        public static double ToRadians(this double degrees)
        {
            return _degreesToRadians * degrees;
        }

        public static double ToDegrees(this double radians)
        {
            return _radiansToDegrees * radians;
        }

        /// <summary>
        /// The list must already be in ascending order of the named property. The method scans from
        /// the end and inserts after the last item whose value is less than or equal to the new
        /// one. Equal values therefore stay in arrival order, and appending a new largest value
        /// takes one comparison. It returns the index used.
        /// </summary>
        public static int InsertSorted<T>(this List<T> list, T newItem, string properyName)
        {
            if (list.Count == 0)
            {
                list.Add(newItem);
                return 0;
            }
            else
            {
                var valueOfNewItem = Helpers.GetPropertyValue<IComparable>(newItem, properyName);
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    IComparable item = Helpers.GetPropertyValue<IComparable>(list[i], properyName);
                    if (valueOfNewItem.CompareTo(item) >= 0) //value of new item is greater or equal to item in list
                    {
                        list.Insert(i + 1, newItem);
                        return i+1;
                    }
                }
                list.Insert(0, newItem);
                return 0;
            }
        }
    }
}
