namespace DALSARIO.Explorer.Core.Transfer;

/// <summary>Final status of one copying unit.</summary>
public enum CopyOutcome
{
    /// <summary>Copied.</summary>
    Done,
    /// <summary>
    /// NoInn has the underlying value 1, because Done, the first member, is 0.
    /// </summary>
    NoInn
}
