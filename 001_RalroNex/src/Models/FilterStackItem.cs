/*
 * One filter stack entry: its id, actions run on an int array or on a trace list, and an active
 * flag.
 */
using RalroNex.Models.Enums;
using System;
using System.Collections.Generic;

namespace RalroNex.Models
{
    class FilterStackItem
    {
        public FilterStackItemId Id { get; set; }
        public Action<int[]> Method  { get; set; }
        public Action<List<Trace>> RecalcMethod { get; set; }
        public bool IsActive { get; set; }
    }
}
