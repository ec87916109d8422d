/*
 * Names the kinds of drive; Unknown comes first, so a default value reads as Unknown.
 */
namespace DALSARIO.Explorer.Core.Storage;

public enum DriveKind { Unknown, Fixed, Removable, Network, Optical, RamDisk }
