namespace DALSARIO.Explorer.Core.Transfer;

/// <summary>Where a file stands for this transfer. Keep overrules everything else and takes
/// a file out of skip and unsure at once.</summary>
public enum TransferDecision { Keep, Unsure, Skip }

/// <summary>What the transfer is doing with a file right now, as opposed to just what it did.</summary>
public enum TransferPhase { Listing, Comparing, Copying, Verifying }

/// <summary>Why a file is taken into a transfer or left out of it.</summary>
public enum TransferReason { Documents, Photos, Videos, Music, Mail, Bookmarks, OwnFiles, Databases, Archives, Unsure, Programs, OutlookOffline, System, ProgramData, Caches, RecycleBin, Thumbnails, SmallImages, SentCopies, MailCache, Junk, Duplicate, AlreadyAtTarget }
