namespace DALSARIO.Explorer.Core.Images;

/// <summary>A problem found while examining an image. Mutually exclusive and ordered
/// from the most telling one: the first is the cause, the rest follow from it.</summary>
public enum ImageProblem
{
    /// <summary>
    /// Order carries meaning: the members after None run from most to least telling, and a problem
    /// found is the first that applies. Values are implicit, so inserting a member shifts both its
    /// rank and every later value.
    /// </summary>
    None,
    /// <summary>Not a compressed disk image this program reads.</summary>
    NotAnImage,
    /// <summary>The start of the file does not describe an image.</summary>
    HeaderBroken,
    /// <summary>The file ends before a complete block could be read.</summary>
    Truncated,
    /// <summary>A data block in the middle of the file does not decompress.</summary>
    DataError,
    /// <summary>Blocks read back as empty although they are data: the file was cut short
    /// and padded with zeros.</summary>
    ZerosAtEnd,
    /// <summary>The block table ends before every block was read.</summary>
    MissingEnd,
    /// <summary>The image carries checks, and a block or the table does not match them.</summary>
    ChecksumError,
    /// <summary>A chunked table has fewer restart points than the image claims: the paging
    /// index is lost and restoring the image may fail at a chunk boundary.</summary>
    RestartMissing,
    /// <summary>An image format this reader has no code for.</summary>
    Unsupported,
    /// <summary>The file holds no data at all, which says nothing about the image behind it.</summary>
    Empty,
    /// <summary>The file could not be read at all.</summary>
    ReadError,
}

/// <summary>What is in the file: whether it is an image of the extension it has, and what a
/// restore from it would give. The two are independent. An image can be genuine and still
/// be damaged, and a file can be named .wim while being something else.</summary>
public enum ImageVerdict
{
    /// <summary>Could not be looked at at all.</summary>
    Unreadable,
    /// <summary>An image whose data blocks largely do not decompress: almost nothing of
    /// the system on it would come back.</summary>
    MostlyLost,
    /// <summary>An image with one or more run of lost data, or cut short. Parts would restore.</summary>
    Damaged,
    /// <summary>An image whose every block decompresses, but which carries checksums that
    /// did not match, ends with padding instead of data, lost the end of its block table,
    /// or lost the restart points of a chunked table. Every block is present, so a restore
    /// would give back what went in, but part of its own checks did not pass.</summary>
    Flawed,
    /// <summary>Cannot be examined by this reader, but nothing suggests it is not an image.</summary>
    Unchecked,
    /// <summary>Every block decompresses and nothing points at manipulation.</summary>
    Good,
}
