/*
 * Names a method and its single argument for HybridWebView calls in both directions.
 */
using System;

namespace RalroNex.Map
{
    public class Action
    {
        public string Method { get; set; }
        public object Data { get; set; }
    }
}
