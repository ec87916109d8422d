/*
 * Immutable record pairing a drive root with its display text, an SSD flag and its free space.
 */
namespace DALSARIO.Explorer.PcCleanup;

public sealed record DriveChoice(string Root, string Text, bool IsSsd, long Free);
