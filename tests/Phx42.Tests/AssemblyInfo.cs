using Xunit;

// The app keeps process-wide state (Application.Current, the container, the settings read from the
// environment), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
