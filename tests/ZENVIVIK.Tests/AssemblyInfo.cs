using Xunit;

// The library keeps its settings in static members (debug flag, warm-up document, clean-up
// connection) and writes to one temp folder, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
