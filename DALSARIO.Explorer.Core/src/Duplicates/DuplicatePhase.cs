namespace DALSARIO.Explorer.Core.Duplicates;

/// <summary>Where a duplicate search is.</summary>
public enum DuplicatePhase { Unknown, Listing, Comparing }
