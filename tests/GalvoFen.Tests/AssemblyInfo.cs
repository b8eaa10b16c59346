using Xunit;

// The program keeps process-wide state (current project, viewer folder, loaded models, user folders), so the
// test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
