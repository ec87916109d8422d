namespace DALSARIO.Explorer.Core.Transfer;

/// <summary>Where a date came from.</summary>
public enum MediaDateSource { None, Exif, Video, FileName, Modified }

/// <summary>How dated copies are laid out on the medium.</summary>
public enum PlacementMode { Keep, ByDate, ByCamera, ByCameraAndDate, Flat }
