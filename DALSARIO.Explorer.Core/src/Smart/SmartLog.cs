namespace DALSARIO.Explorer.Core.Smart;

/// <summary>The log's own verdict. Unknown when no self-test has run; Good still leaves the
/// findings list to rule.</summary>
public enum SmartAssessment { Unknown, Good, Warning, Bad }

/// <summary>One reason a disk is called bad or worn, most serious first in the list.</summary>
public enum SmartFinding
{
    /// <summary>
    /// Unknown is 0, the value of an unset finding. Values are implicit, so inserting a member
    /// renumbers those after it.
    /// </summary>
    Unknown,
    PredictFailure,
    ReallocatedSectors,
    PendingSectors,
    UncorrectableSectors,
    ReportedUncorrectable,
    CrcErrors,
    WearHigh,
    WearCritical,
    UncorrectedErrors,
    TemperatureHigh,
    ThresholdExceeded,
}
