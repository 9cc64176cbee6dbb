namespace FrameGenManagerNext.Tests;

/// <summary>Tests that set process environment variables run one at a time.</summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public sealed class EnvironmentCollection;
