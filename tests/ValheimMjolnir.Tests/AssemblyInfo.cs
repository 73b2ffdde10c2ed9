// The game's state is static: no two tests run at once.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
