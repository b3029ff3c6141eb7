namespace RalroNex.Interfaces
{
    /// <summary>
    /// The projects window view model, resolved through DependencyService. The window binds the
    /// rest of ProjectsWindowModel by name; these are the members its code and the home page use.
    /// </summary>
    public interface IProjectsWindowModel
    {
        bool ShowProjects { get; set; }
        bool ShowListView { get; set; }
        bool ShowProjectInfo { get; set; }
        bool ShowMap { get; set; }
        string ProjectInfoSortLabel { get; set; }
        void ShowAllProjects();
    }
}
