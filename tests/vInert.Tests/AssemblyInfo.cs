// The program keeps one open project in static state, as it does on a desktop: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
[assembly: System.Windows.Media.DisableDpiAwareness]
