// The app's services are process-wide singletons (DependencyService, Preferences, the actor
// system), so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
