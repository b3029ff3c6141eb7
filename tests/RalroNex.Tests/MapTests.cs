using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RalroNex.Map;
using Xunit;

namespace RalroNex.Tests
{
    public class MapTests
    {
        private const string ProfileId = "22222222-2222-2222-2222-222222222222";

        /// <summary>
        /// Where the app puts GxPageViewModel: the web view's Context, whose public methods the
        /// map page names in its payloads.
        /// </summary>
        public class MapContext
        {
            public readonly List<string> Calls = new List<string>();

            public void SelectProfile(JObject data) => Calls.Add("SelectProfile " + data["ProfileId"]);

            public void SetSelectedMarker(JObject data)
            {
                var marker = data.ToObject<Marker>();
                Calls.Add("SetSelectedMarker " + marker.MarkerId + " " + marker.ProfileId);
            }
        }

        // The payloads map.js sends for a tap on a profile, on a marker and on empty ground.
        [Theory]
        [InlineData("{\"Method\":\"SelectProfile\",\"Data\":{\"ProfileId\":\"" + ProfileId + "\"}}", "SelectProfile " + ProfileId)]
        [InlineData("{\"Method\":\"SetSelectedMarker\",\"Data\":{\"MarkerId\":\"O2\",\"ProfileId\":\"" + ProfileId + "\"}}", "SetSelectedMarker O2 " + ProfileId)]
        [InlineData("{\"Method\":\"SetSelectedMarker\",\"Data\":{\"MarkerId\":\"\",\"ProfileId\":\"\"}}", "SetSelectedMarker  ")]
        public void PagePayloadCallsTheContextMethodItNames(string payload, string expected)
        {
            TestPlatform.Start();
            var context = new MapContext();
            var webView = new HybridWebView { Uri = "index.html", Context = context };

            webView.InvokeAction(payload);

            Assert.Equal(new[] { expected }, context.Calls);
        }

        [Fact]
        public void PayloadIsIgnoredWithoutDataContextOrKnownMethod()
        {
            TestPlatform.Start();
            var context = new MapContext();
            var webView = new HybridWebView { Uri = "index.html" };
            webView.InvokeAction("{\"Method\":\"SelectProfile\",\"Data\":{\"ProfileId\":\"" + ProfileId + "\"}}");

            webView.Context = context;
            webView.InvokeAction(null);
            webView.InvokeAction("{\"Method\":\"ZoomToMars\",\"Data\":{}}");

            Assert.Empty(context.Calls);
        }
    }
}
