/*
 * Tests the project manager view model against real projects made through the project service. The
 * constructor starts the shared home fixture and registers one ProjectsWindowModel instance for
 * the whole run, guarded by a static flag. It then shows the home screen and takes the project
 * service and that manager from DependencyService. Each test sets up projects through the service
 * and drives the manager's properties and commands inside MainLoop.Invoke. Effects that may land
 * after Invoke returns are awaited with HomeFixture.WaitUntil.
 */
using System.IO;
using System.Linq;
using RalroNex.Interfaces;
using RalroNex.Models;
using RalroNex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace RalroNex.Tests
{
    /// <summary>
    /// The project manager over the project service. ProjectsWindowModel opens projects through
    /// MainPage, so these build once MainPage does.
    /// </summary>
    public class ProjectsWindowTests
    {
        /// <summary>
        /// Static because xUnit builds a new instance of the class for every test, so the
        /// registration happens once per run and every test shares one manager.
        /// </summary>
        private static bool _registered;
        private readonly IProjectService _projects;
        private readonly ProjectsWindowModel _manager;

        public ProjectsWindowTests()
        {
            HomeFixture.Start();
            if (!_registered)
            {
                // As a ready instance: a Get before this (the home page's window) cached "none".
                DependencyService.RegisterSingleton<IProjectsWindowModel>(new ProjectsWindowModel());
                _registered = true;
            }
            HomeFixture.ShowScreen();
            _projects = DependencyService.Get<IProjectService>();
            // The cast to the concrete class gives access to ProjectInfoThumbnails and
            // RefreshProjectInfoThumbnails; it throws if a different implementation was
            // registered.
            _manager = (ProjectsWindowModel)DependencyService.Get<IProjectsWindowModel>();
        }

        /// <summary>
        /// First throws when no thumbnail has that name, so a project the manager has not listed
        /// fails the test here.
        /// </summary>
        private ProjectInfoThumbnail Card(string name) => _manager.ProjectInfoThumbnails.First(c => c.ProjectName == name);

        // Home's "Project manager" lists the projects; selecting one shows its details without
        // moving the open project; "open" makes it the current project.
        [Fact]
        public void ProjectManager_ListsSelectsAndOpens()
        {
            // Uses the same marker set id that RulesTests names UkSet.
            _projects.CreateNewProject(new ProjectInfo { ProjectName = "MgrBrowse", ProjectType = "Project2D", TemplateMarkerSetId = "C5F46DD1-5DAA-4EDC-95DB-6218D9C2E7B2" });
            // Reads back the .proj file that creation just wrote and passes it, with a fixed
            // timestamp string, to HomeFixture.WriteProject.
            HomeFixture.WriteProject("MgrBrowse", File.ReadAllText(Path.Combine(HomeFixture.ProjectsFolder, "MgrBrowse", "MgrBrowse.proj")), "2021-03-04T05:06:07Z");
            _projects.CreateNewProject(new ProjectInfo { ProjectName = "MgrOpenBefore", ProjectType = "Project2D" });
            // Recorded after the second creation, so a later check can show that selecting another
            // project leaves the current one where it was.
            var openFolder = _projects.GetCurrentProjectPath();

            // The manager is shared across tests, so this clears any leftover true and the wait
            // below sees the command set it.
            _manager.ShowProjects = false;
            MainLoop.Invoke(() => new HomeViewModel().ProjectsCmd.Execute(null));
            HomeFixture.WaitUntil(() => _manager.ShowProjects);

            MainLoop.Invoke(() => _manager.SelectedProjectInfoThumbnail = Card("MgrBrowse"));
            Assert.True(_manager.ShowProjectInfo);
            Assert.Equal("MgrBrowse", _manager.ProjectName);
            // ProjectType is shown as "2D" for a project created as "Project2D".
            Assert.Equal("2D", _manager.ProjectType);
            Assert.Equal("1", _manager.ProfileCount);
            Assert.Equal(openFolder, _projects.GetCurrentProjectPath());

            MainLoop.Invoke(() => _manager.OpenProjectCmd.Execute(null));
            // Opening may finish after Invoke returns, so the test waits for the name before
            // checking the path.
            HomeFixture.WaitUntil(() => _projects.GetProjectName() == "MgrBrowse");
            Assert.Equal(Path.Combine(HomeFixture.ProjectsFolder, "MgrBrowse"), _projects.GetCurrentProjectPath());
        }

        [Fact]
        public void DeleteProject_AfterConfirming_RemovesItOrSaysItFailed()
        {
            _projects.CreateNewProject(new ProjectInfo { ProjectName = "MgrDelete", ProjectType = "Project2D" });
            _projects.CreateNewProject(new ProjectInfo { ProjectName = "MgrGone", ProjectType = "Project2D" });
            // Both projects were made through the service, so the list is refreshed before Card
            // looks them up.
            MainLoop.Invoke(() => _manager.RefreshProjectInfoThumbnails());

            MainLoop.Invoke(() => _manager.SelectedProjectInfoThumbnail = Card("MgrDelete"));
            // The answer is queued before the command runs, so the confirmation dialog takes the
            // "Delete" text as its reply.
            DialogAnswers.Enqueue(HomeFixture.Text("Delete"));
            MainLoop.Invoke(() => _manager.DeleteProjectCmd.Execute(null));
            // The success toast puts the name first ("MgrDelete " then the deleted text), while
            // the failure toast puts the text first and the name after.
            HomeFixture.WaitUntil(() => HomeFixture.Toasted("MgrDelete " + HomeFixture.Text("deleted")));
            Assert.False(Directory.Exists(Path.Combine(HomeFixture.ProjectsFolder, "MgrDelete")));

            // Its folder went away behind the service's back, so the delete fails.
            MainLoop.Invoke(() => _manager.SelectedProjectInfoThumbnail = Card("MgrGone"));
            // The folder is removed after the card was selected, so the manager still holds the
            // project when the delete runs.
            Directory.Delete(Path.Combine(HomeFixture.ProjectsFolder, "MgrGone"), true);
            DialogAnswers.Enqueue(HomeFixture.Text("Delete"));
            MainLoop.Invoke(() => _manager.DeleteProjectCmd.Execute(null));
            HomeFixture.WaitUntil(() => HomeFixture.Toasted(HomeFixture.Text("FailedToDeleteProject") + " MgrGone"));
        }

        // Sort keys in the order the sort button steps through them from "created"; each starts
        // descending except the name, and the direction button reverses it.
        [Theory]
        [InlineData("Modified", false, "SortB,SortC,SortA")]
        [InlineData("Name", true, "SortA,SortB,SortC")]
        [InlineData("Size", false, "SortA,SortC,SortB")]
        [InlineData("Profiles", false, "SortB,SortC,SortA")]
        [InlineData("Created", false, "SortA,SortC,SortB")]
        public void SortOrders(string labelKey, bool ascending, string expected)
        {
            // Each key orders the three projects differently, so a wrong key shows up as a wrong
            // order.
            SortProject("SortA", 300, 1, "2021-01-03T00:00:00Z", "2021-02-01T00:00:00Z");
            SortProject("SortB", 100, 3, "2021-01-01T00:00:00Z", "2021-02-03T00:00:00Z");
            SortProject("SortC", 200, 2, "2021-01-02T00:00:00Z", "2021-02-02T00:00:00Z");

            MainLoop.Invoke(() =>
            {
                // Steps the sort button until its label matches the key's text; the key must be
                // one the button's cycle reaches, or the loop never ends.
                while (_manager.ProjectInfoSortLabel != HomeFixture.Text(labelKey))
                    _manager.SortProjectByCmd.Execute(null);
            });
            Assert.Equal(ascending, _manager.SortProjectAscending);
            Assert.Equal(expected, Order());

            MainLoop.Invoke(() => _manager.SortProjectAscDescCmd.Execute(null));
            Assert.Equal(!ascending, _manager.SortProjectAscending);
            // Reversing the direction must give exactly the reversed order, e.g.
            // "SortA,SortB,SortC" becomes "SortC,SortB,SortA".
            Assert.Equal(string.Join(",", expected.Split(',').Reverse()), Order());
        }

        /// <summary>
        /// Only names starting with "Sort" are kept, because projects from the other tests share
        /// the same list.
        /// </summary>
        private string Order() =>
            string.Join(",", _manager.ProjectInfoThumbnails.Select(c => c.ProjectName).Where(n => n.StartsWith("Sort")));

        private void SortProject(string name, long size, int profiles, string created, string modified)
        {
            // Each theory case runs with the same names, so a project made by an earlier case is
            // reused and not created again.
            var info = _projects.GetProjectInfoList().FirstOrDefault(p => p.ProjectName == name);
            if (info == null)
            {
                _projects.CreateNewProject(new ProjectInfo { ProjectName = name, ProjectType = "Project2D" });
                info = _projects.GetProjectInfoList().First(p => p.ProjectName == name);
            }
            info.Size = size;
            info.ProfileCount = profiles;
            info.Created = created;
            info.Modified = modified;
        }
    }
}
