using System.ComponentModel;
using System.Globalization;
using DALSARIO.Explorer.Core.FileSystem;
using DALSARIO.Explorer.Core.Images;
using Dalsario.Design;

namespace DALSARIO.Explorer.Images;

/// <summary>Eine geprüfte Bilddatei in der Liste der Bildprüfung.</summary>
public sealed class ImageCheckRow(string path, string relative, long length, DateTime modifiedUtc, ImageCheckResult result)
    : INotifyPropertyChanged
{
    private bool _isMarked;
    private bool _isSmall;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Path => path;
    /// <summary>File name, with its folder below the checked one where it lies deeper.</summary>
    public string Name => relative == "." ? System.IO.Path.GetFileName(path) : System.IO.Path.Combine(relative, System.IO.Path.GetFileName(path));
    public long Length => length;
    public DateTime ModifiedUtc => modifiedUtc;
    public ImageCheckResult Result => result;

    public bool IsMarked
    {
        get => _isMarked;
        set { if (_isMarked != value) { _isMarked = value; Changed(nameof(IsMarked)); } }
    }

    public bool IsSmall
    {
        get => _isSmall;
        set { if (_isSmall != value) { _isSmall = value; Changed(nameof(IsSmall)); Changed(nameof(IsProblem)); } }
    }

    /// <summary>Damaged or unreadable, or below the chosen size.</summary>
    public bool IsProblem => result.Verdict is not (ImageVerdict.Good or ImageVerdict.Unchecked) || IsSmall;

    /// <summary>Worst verdict first (the enum runs from Unreadable to Good), then by name.</summary>
    public string SortKey => $"{(int)result.Verdict}\t{Name}";

    public string VerdictText => DalsarioTexts.Instance["Bildpruefung.Urteil." + result.Verdict];
    public string IntactText => result.Intact is { } intact ? intact.ToString("P0", CultureInfo.CurrentCulture) : "–";
    public string PixelText => result.Width > 0 && result.Height > 0 ? $"{result.Width} × {result.Height}" : "–";
    public string SizeText => ByteSize.Format(length, CultureInfo.CurrentCulture);

    /// <summary>What is wrong, with the system's message where the file could not be read.</summary>
    public string ReasonText => result.Problem == ImageProblem.None ? ""
        : DalsarioTexts.Instance["Bildpruefung.Problem." + result.Problem] + (result.Detail.Length > 0 ? ": " + result.Detail : "");

    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
