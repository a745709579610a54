// The engine stand-in is one player, shared by every test: they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
