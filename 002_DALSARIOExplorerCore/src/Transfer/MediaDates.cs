namespace DALSARIO.Explorer.Core.Transfer;

/// <summary>How dated copies are laid out on the medium.</summary>
public enum PlacementMode { Keep, ByDate, ByCamera, ByCameraAndDate, Flat }
