using Xunit;

// The simulated units share one virtual bus, and FlashHandler keeps its pending request in a
// static field, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
