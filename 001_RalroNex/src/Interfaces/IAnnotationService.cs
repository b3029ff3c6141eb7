namespace RalroNex.Interfaces
{
    /// <summary>
    /// The annotation service, resolved through DependencyService and used as the binding context
    /// of the annotation views. Callers cast it to AnnotationService for every member, so none
    /// are declared here.
    /// </summary>
    public interface IAnnotationService
    {
    }
}
