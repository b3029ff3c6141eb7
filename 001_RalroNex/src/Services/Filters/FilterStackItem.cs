using RalroNex.Models.Enums;
using RalroNex.Models;
using System;
using System.Collections.Generic;

namespace RalroNex.Services.Filters
{
    /// <summary>
    /// Filter stack item for setting and getting filter information.
    /// </summary>
    class FilterStackItem
    {
        public FilterStackItemId Id { get; set; }
        /// <summary>
        /// Method takes one int array, RecalcMethod a Trace list; unset delegates stay null.
        /// </summary>
        public Action<int[]> Method { get; set; }
        public Action<List<Trace>> RecalcMethod { get; set; }
        public bool IsActive { get; set; }
    }
}
