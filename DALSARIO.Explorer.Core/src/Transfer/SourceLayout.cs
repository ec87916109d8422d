namespace DALSARIO.Explorer.Core.Transfer;

/// <summary>What the source is, from what is on it.</summary>
public enum SourceLayout { Folder, WindowsInstall, Phone }
