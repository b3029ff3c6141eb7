/*
 * Checks the link between the app and the web map in both directions. HybridWebView.InvokeAction
 * takes a JSON payload with Method and Data and calls the public method of that name on its
 * Context; MapContext records each call so the tests can see which method ran and with what data.
 * The other direction runs MeasurementMap's calls, collects the scripts the web view is asked to
 * evaluate, and checks each one calls a function that map.js defines.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using RalroNex.Interfaces;
using RalroNex.Map;
using ProjectInfo = RalroNex.Models.ProjectInfo;
using RalroNex.Models.Enums;
using RalroNex.Services;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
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
            /// <summary>
            /// One entry per call, in call order, as "method argument…".
            /// </summary>
            public readonly List<string> Calls = new List<string>();

            public void SelectProfile(JObject data) => Calls.Add("SelectProfile " + data["ProfileId"]);

            public void SetSelectedMarker(JObject data)
            {
                // Deserialising into Marker checks that the payload's field names bind to the
                // model's properties.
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
            // Sent before a Context exists; this call must not be queued and replayed later.
            webView.InvokeAction("{\"Method\":\"SelectProfile\",\"Data\":{\"ProfileId\":\"" + ProfileId + "\"}}");

            webView.Context = context;
            // A null payload and an unknown method are both ignored once a Context is set.
            webView.InvokeAction(null);
            webView.InvokeAction("{\"Method\":\"ZoomToMars\",\"Data\":{}}");

            Assert.Empty(context.Calls);
        }

        // MeasurementMap drives the page through scripts the web view evaluates: each names a
        // function that the map page (Assets/Map/map.js) defines, with its data as JSON.
        [Fact]
        public void MeasurementMapCallsTheMapPagesFunctions()
        {
            TestPlatform.StartApp();
            var projects = DependencyService.Get<IProjectService>();
            var name = "map-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // A fresh 2D project has no profiles or markers, so the draw calls below carry empty
            // arrays.
            Assert.True(projects.CreateNewProject(new ProjectInfo { ProjectName = name, ProjectType = ProjectType.Project2D.ToString() }));
            var scripts = new ConcurrentQueue<string>();
            var webView = new HybridWebView { Uri = "index.html" };
            ((IWebViewController)webView).EvalRequested += (s, e) => scripts.Enqueue(e.Script);
            var map = new MeasurementMap(webView, DependencyService.Get<IActorSystemService>());

            map.SetupMap();
            map.RedrawProject();
            map.SetSelectedProfile(ProfileId);
            map.SelectMarker(ProfileId, "O2");
            map.SetZoom(20);
            // An empty main-loop call returns only after the work already posted there, so every
            // script has been queued.
            MainLoop.Invoke(() => { });

            var calls = scripts.ToList();
            Assert.Contains("drawProfiles([]);", calls);
            Assert.Contains("drawMarkers([]);", calls);
            Assert.Contains("setSelectedProfile(\"" + ProfileId + "\");", calls);
            // The marker argument is serialised with camelCase names, unlike the payloads the page
            // sends back.
            Assert.Contains("setSelectedMarker({\"profileId\":\"" + ProfileId + "\",\"markerName\":\"O2\"});", calls);
            Assert.Contains("setZoomLevel(20);", calls);
            var page = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "Map", "map.js"));
            foreach (var call in calls)
            {
                // The identifier before the first "(", e.g. "setZoomLevel" from
                // "setZoomLevel(20);".
                var function = Regex.Match(call, @"^(\w+)\(").Groups[1].Value;
                // Accepts both "function name" and "name = function" forms in map.js.
                Assert.Matches(@"(function\s+" + function + @"\b|\b" + function + @"\s*=\s*function)", page);
            }
        }
    }
}
