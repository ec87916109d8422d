namespace DALSARIO.Explorer.Core.Storage;

/// <summary>Whether a device is a spinning disk or solid state.</summary>
public enum MediaKind { Unknown, Hdd, Ssd }

/// <summary>Result of reading S.M.A.R.T. from the device itself, not the operating system.</summary>
public enum DiskHealth { Unknown, Healthy, Warning, Unhealthy }
