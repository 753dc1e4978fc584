// The program's statics (Global, ConfigParser.Instance) are shared: tests run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
