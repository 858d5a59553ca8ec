// The service is one process-wide container: tests start it one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
