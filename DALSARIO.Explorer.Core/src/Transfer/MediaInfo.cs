namespace DALSARIO.Explorer.Core.Transfer;

/// <summary>Where the shooting date came from.</summary>
public enum MediaDateSource
{
    /// <summary>No date: no usable header, no date in the name and an implausible modification date.</summary>
    None,
    /// <summary>A date written in the file name, such as 20230607.</summary>
    FileName,
    /// <summary>File modification date, used as an estimate.</summary>
    Modified,
    /// <summary>Shooting date from camera EXIF.</summary>
    Exif,
    /// <summary>Creation date from the video container.</summary>
    Video
}

/// <summary>
/// Media metadata read from the head of the file: date and camera, with the source of the date.
/// </summary>
public sealed record MediaInfo(DateTime? Date, MediaDateSource Source, string? Camera);
