using Xunit;

// The tests start servers and games as processes on this machine: one test at a time keeps their waits honest.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
