/*
 * Names the recovery conditions; Unknown comes first, so it is the default value.
 */
namespace DALSARIO.Explorer.Core.Recovery.Ntfs;

public enum RecoveryCondition { Unknown, Good, Partial, Overwritten, Unsupported }
