using Xunit;

// The tests share one registry, one TPM state and one set of files, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
