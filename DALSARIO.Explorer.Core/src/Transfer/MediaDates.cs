namespace DALSARIO.Explorer.Core.Transfer;

#if false // second copy; MediaInfo.cs holds the one in use
/// <summary>Where a date came from.</summary>
public enum MediaDateSource { None, Exif, Video, FileName, Modified }
#endif

/// <summary>How dated copies are laid out on the medium.</summary>
public enum PlacementMode { Keep, ByDate, ByCamera, ByCameraAndDate, Flat }
