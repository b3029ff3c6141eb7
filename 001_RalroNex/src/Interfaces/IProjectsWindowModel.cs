namespace RalroNex.Interfaces
{
    /// <summary>
    /// The projects window view model, resolved through DependencyService. Callers use the
    /// ProjectsWindowModel class itself, so no members are declared here.
    /// </summary>
    public interface IProjectsWindowModel
    {
    }
}
