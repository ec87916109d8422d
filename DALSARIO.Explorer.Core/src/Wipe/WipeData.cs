namespace DALSARIO.Explorer.Core.Wipe;

/// <summary>What a check after an erase found in the sampled blocks.</summary>
public enum WipeCheckVerdict { Zeros, MostlyZeros, Pattern, Random, Data, Unreadable }

/// <summary>Which pass of an erase is running.</summary>
public enum WipeStage { Writing, Verifying }

/// <summary>Whether an erase job is still open.</summary>
public enum WipeJobStatus { Open, Closed }
