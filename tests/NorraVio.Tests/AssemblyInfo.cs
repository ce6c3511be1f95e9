using Xunit;

// Several tests clear SQLite's connection pools while cleaning up their temporary databases; run
// the classes one after another so a cleanup never closes a pooled connection another test uses.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
