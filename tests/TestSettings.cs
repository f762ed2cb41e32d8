using Xunit;

// The native stand-ins hold one device each, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
