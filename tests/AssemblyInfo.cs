using Xunit;

// Tests start servers on fixed loopback ports and share static state (factories, loggers): run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
