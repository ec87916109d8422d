/*
 * Links a file's path and length to a stored hash entry.
 */
namespace DALSARIO.Explorer.Core.Blocklist;

public sealed record BlockedMatch(string Path, long Length, HashEntry Entry);
