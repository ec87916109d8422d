namespace DALSARIO.Explorer.Core.Transfer;

/// <summary>One answer about what a file is. Every column of the media file list reads from
/// this one value, so what the list shows can not contradict itself.</summary>
public enum FileKind { Photo, Video, Music, Document, Mail, Database, Archive, Program, Other }
