using Xunit;

// ISMaster.Current is one process-wide singleton, and the plant is one wire.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
