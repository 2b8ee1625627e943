using Xunit;

// PluginContext is static and the terminal's ports are fixed: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
