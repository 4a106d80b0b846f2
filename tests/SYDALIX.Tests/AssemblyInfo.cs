// The tests share TextConst's folders and the simulated unit, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
