/*
 * Checks rules kept by static helpers: the depth, time and velocity conversions of
 * DepthVelocityConverter, the regional marker sets of TemplateMarkerSet, and the profile file
 * names of ProfileNameHelper. Two tests also build a ProjectService with StartProjectService,
 * which starts the test app first. Those tests check that the service picks marker sets by type
 * and names new profile and marker files by the helper's rule.
 */
using System;
using System.IO;
using System.Linq;
using RalroNex.Interfaces;
using RalroNex.Models;
using RalroNex.Models.Enums;
using RalroNex.Services;
using RalroNex.Services.Utils;
using RalroNex.Utils;
using Xamarin.Forms;
using Xunit;

namespace RalroNex.Tests
{
    /// <summary>
    /// Depth and velocity from a sample, the regional marker sets, and the profile names shared by
    /// ProfileNameHelper and ProjectService.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// ObjectIDs of the two regional marker sets used throughout.
        /// </summary>
        private const string UkSet = "C5F46DD1-5DAA-4EDC-95DB-6218D9C2E7B2";
        private const string AuSet = "A278C688-E1D6-4AFE-814E-39CC7765EB1B";

        // 1000 MHz: one sample is 1 ns. Sample 100 at zero level 20 is 80 ns after the direct wave,
        // which crosses a 300 mm gap in 1 ns at Vv.
        [Theory]
        [InlineData(0u, 80e-9, 4.0)]
        [InlineData(300u, 81e-9, 4.0472)]
        public void DepthAndVelocityFollowTheTwoWayPathThroughTheGround(uint separationMm, double time, double depth)
        {
            // Ground velocity in m/s. With a 300 mm gap the one-way ground leg is 1e8 × 81e-9 / 2
            // = 4.05 m, and depth = sqrt(4.05² − 0.15²) = sqrt(16.38) ≈ 4.0472 m; with no gap it
            // is 1e8 × 80e-9 / 2 = 4.0 m.
            double vg = 1e8;

            Assert.Equal(time, DepthVelocityConverter.GetTime(100, 20, 1000, separationMm), 15);
            double d = DepthVelocityConverter.GetDepth(100, 20, 1000, separationMm, vg);
            Assert.Equal(depth, d, 4);
            // GetVelocity inverts GetDepth, so feeding back the computed depth must return the
            // velocity to three places.
            Assert.Equal(vg, DepthVelocityConverter.GetVelocity(100, 20, 1000, separationMm, d), 3);
            Assert.True(DepthVelocityConverter.GetDepth(100, 20, 1000, separationMm, vg * 2) > d);
        }

        // At the zero level the ground path is shorter than the antenna gap.
        [Fact]
        public void DepthAtTheDirectWaveIsNotANumber()
        {
            // Time is 0 + 1 ns, so the half path is 1e8 × 1e-9 / 2 = 0.05 m, shorter than the 0.15
            // m half-gap; the square root of 0.05² − 0.15² is NaN.
            Assert.True(double.IsNaN(DepthVelocityConverter.GetDepth(20, 20, 1000, 300, 1e8)));
        }

        [Fact]
        public void MarkerSetIsChosenByObjectIdAndEachTypeKeepsItsRegionalColour()
        {
            // The id is lowercased to show that lookup compares Guid values, not the case of the
            // text.
            TemplateMarkerSet au = TemplateMarkerSet.GetTemplateMarkerSet(new Guid(AuSet.ToLowerInvariant()));
            TemplateMarkerSet uk = TemplateMarkerSet.GetTemplateMarkerSet(Guid.Empty);

            Assert.Equal(new Guid(AuSet), au.ObjectID);
            Assert.Equal(new Guid(UkSet), uk.ObjectID);
            Assert.Equal(15, au.TemplateMarkerTypes.Length);
            Assert.Equal(11, uk.TemplateMarkerTypes.Length);
            foreach (var set in new[] { au, uk })
            {
                // Type IDs run 1..N in array order in each set, e.g. 1..15 for AU.
                Assert.Equal(Enumerable.Range(1, set.TemplateMarkerTypes.Length), set.TemplateMarkerTypes.Select(t => t.TemplateMarkerTypeID));
                Assert.All(set.TemplateMarkerTypes, t => Assert.False(string.IsNullOrEmpty(t.UIName)));
            }
            var allIds = au.TemplateMarkerTypes.Concat(uk.TemplateMarkerTypes).Select(t => t.ObjectID).ToList();
            // ObjectIDs must be unique across both sets, not just within one.
            Assert.Equal(allIds.Count, allIds.Distinct().Count());
            Assert.Equal("#FFFFA500", au.TemplateMarkerTypes.Single(t => t.Name == "ELECTRIC").Color);
            Assert.Equal("#FFFF0000", uk.TemplateMarkerTypes.Single(t => t.Name == "ELECTRIC").Color);
            Assert.Equal("#FF4BD4F2", uk.TemplateMarkerTypes.Single(t => t.Name == "UNKNOWN").Color);

            // Changing a type on a returned set must not change what a later call returns.
            uk.TemplateMarkerTypes[0].Name = "CHANGED";
            Assert.Equal("UNDEFINED", TemplateMarkerSet.GetTemplateMarkerSet(Guid.Empty).TemplateMarkerTypes[0].Name);
        }

        [Fact]
        public void ProjectServiceSelectsTheMarkerSetOfTheSetType()
        {
            var projects = StartProjectService();

            Assert.True(projects.SetCurrentTemplateMarkerSet((int)TemplateMarkerSetType.AU));
            Assert.Equal(new Guid(AuSet), projects.GetCurrentTemplateMarkerSet().ObjectID);
            // An out-of-range type returns false and leaves the current set as it was.
            Assert.False(projects.SetCurrentTemplateMarkerSet(5));
            Assert.Equal(new Guid(AuSet), projects.GetCurrentTemplateMarkerSet().ObjectID);
            Assert.True(projects.SetCurrentTemplateMarkerSet((int)TemplateMarkerSetType.Undefined));
            Assert.Equal(new Guid(UkSet), projects.GetCurrentTemplateMarkerSet().ObjectID);
        }

        /// <summary>
        /// Names are "p_", a direction letter, "_", then the number padded to four digits; 12345
        /// keeps all five, and Undefined is written as random.
        /// </summary>
        [Theory]
        [InlineData(ProfileDirection.Random, 7, "p_r_0007", ProfileDirection.Random)]
        [InlineData(ProfileDirection.Horizontal, 12, "p_h_0012", ProfileDirection.Horizontal)]
        [InlineData(ProfileDirection.Vertical, 12345, "p_v_12345", ProfileDirection.Vertical)]
        [InlineData(ProfileDirection.Undefined, 3, "p_r_0003", ProfileDirection.Random)]
        public void ProfileNameCarriesItsNumberAndDirection(ProfileDirection direction, int number, string name, ProfileDirection readBack)
        {
            Assert.Equal(name, ProfileNameHelper.GetProfileName(direction, number));
            // Reading back ignores the folder and the extension and accepts an upper-case name.
            string path = Path.Combine("/sd", "projects", name.ToUpperInvariant() + ".rd7");
            Assert.Equal(number, ProfileNameHelper.GetProfileNumber(path));
            Assert.Equal(readBack, ProfileNameHelper.GetProfileDirection(path));
        }

        [Theory]
        [InlineData(null, 0)]
        [InlineData("", 0)]
        [InlineData("/sd/projects/survey.rd7", 0)]
        [InlineData("p_x_0004.rd7", 4)]
        public void NameWithoutProfilePrefixHasNoDirection(string name, int number)
        {
            Assert.Equal(ProfileDirection.Undefined, ProfileNameHelper.GetProfileDirection(name));
            Assert.Equal(number, ProfileNameHelper.GetProfileNumber(name));
        }

        [Theory]
        [InlineData(0, 12, "")]
        [InlineData(3, 0, "Profile 3")]
        [InlineData(3, 12, "Profile 3/12")]
        public void StatusBarShowsTheProfileOfTheCount(int number, int count, string text)
        {
            Assert.Equal(text, ProfileNameHelper.GetProfileNumberStatusBar(number, count));
        }

        // A new profile's file is named by ProjectService itself; the names must be the ones
        // ProfileNameHelper reads back.
        [Theory]
        [InlineData(ProjectType.Project2D, ProfileDirection.Horizontal, ProfileDirection.Random)]
        [InlineData(ProjectType.Project3D, ProfileDirection.Horizontal, ProfileDirection.Horizontal)]
        [InlineData(ProjectType.Project3D, ProfileDirection.Vertical, ProfileDirection.Vertical)]
        public void NewProfileFileIsNamedByTheProfileNameRule(ProjectType type, ProfileDirection direction, ProfileDirection named)
        {
            var projects = StartProjectService();
            // A fresh Guid in the name keeps each case's project apart from the others.
            var project = new ProjectInfo { ProjectName = "names-" + Guid.NewGuid().ToString("N"), ProjectType = type.ToString() };
            Assert.True(projects.CreateNewProject(project));

            // A 2D project names a horizontal profile as random, while a 3D project keeps the
            // given direction.
            string file = projects.GetNewProfileFilename(direction, 9);

            Assert.Equal(ProfileNameHelper.GetProfileName(named, 9), Path.GetFileName(file));
            string folder = projects.GetCurrentProject().ProjectFolderPath;
            Assert.Equal(folder, Path.GetDirectoryName(file));
            // Marker files keep the 2D name whatever the direction.
            Assert.True(projects.CreateIndividualMarkerFile(9));
            Assert.True(File.Exists(Path.Combine(folder, ProfileNameHelper.GetProfileName(ProfileDirection.Random, 9) + ".mrkj")));
            // A newly created marker file holds no markers.
            Assert.Empty(projects.GetMarkers(9));
        }

        /// <summary>
        /// Starts the test app before each new service is built.
        /// </summary>
        private static ProjectService StartProjectService()
        {
            TestPlatform.StartApp();
            return new ProjectService();
        }
    }
}
