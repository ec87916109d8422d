namespace DALSARIO.Explorer.Core.Images;

/// <summary>
/// Result of probing an image file. Two judgements that must not be collapsed into one:
/// how much of the image survived (Intact) and whether it is loadable at all (Verdict).
/// Reducing either to a bool hides what was lost.
/// </summary>
public sealed record ImageCheckResult(
    string Format,
    int Width,
    int Height,
    ImageVerdict Verdict,
    ImageProblem Problem,
    double? Intact,
    int? IntactRows = null,
    long? ProblemOffset = null,
    bool HasThumbnail = false,
    string Detail = "")
{
    /// <summary>Below this recovered fraction a damaged image counts as mostly lost.</summary>
    public const double MostlyLostBelow = 0.1;

    /// <summary>
    /// Widen to long first: 50000 by 50000 is 2.5 billion pixels, past the int range.
    /// </summary>
    public long Pixels => (long) Width * Height;

    /// <summary>
    /// Maps the probe result to a verdict. `intact` is the fraction of the image that survived,
    /// `problem` is set when there is something wrong worth naming. A damaged image that is still
    /// complete counts as flawed; without a measured fraction it counts as damaged.
    /// </summary>
    public static ImageVerdict Judge(double? intact, ImageProblem problem)
    {
        // The problem decides before the fraction, so None is Good whatever intact holds.
        // Otherwise 1.0 or more is Flawed, 0.05 is MostlyLost, and null or 0.5 is Damaged.
        return problem switch
        {
            ImageProblem.None => ImageVerdict.Good,
            ImageProblem.Unsupported => ImageVerdict.Unchecked,
            ImageProblem.NotAnImage or ImageProblem.HeaderBroken or ImageProblem.Empty => ImageVerdict.Unreadable,
            _ => intact is not null and >= 1.0 ? ImageVerdict.Flawed
                : intact is not null and < MostlyLostBelow ? ImageVerdict.MostlyLost
                : ImageVerdict.Damaged,
        };
    }
}
