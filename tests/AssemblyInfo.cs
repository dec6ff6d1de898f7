using Xunit;

// Job tests drive a whole game session, so test collections never run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
