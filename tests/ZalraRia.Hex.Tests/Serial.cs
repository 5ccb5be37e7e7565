using Xunit;

// The game, Crucible and the plug-in keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
