using Xunit;

// The jobs share static state (the current scanner reader, the ring DXF documents) and the tests set Console's streams.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
