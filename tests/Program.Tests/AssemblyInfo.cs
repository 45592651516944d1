// The engine stand-in keeps one world per process: tests run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
