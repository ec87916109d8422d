using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DALSARIO.Explorer.Core.Recovery.Carving;
using DALSARIO.Explorer.Core.Recovery.Ntfs;

namespace DALSARIO.Explorer.Recovery;

/// <summary>Je eine Zeile in den Tabellen.</summary>
public sealed record DeletedRow(DeletedFile File)
{
   public string SizeText => Core.FileSystem.ByteSize.Format(File.Size, CultureInfo.CurrentCulture);
   public string ModifiedText => File.ModifiedAt?.ToLocalTime()
      .ToString("g", CultureInfo.CurrentCulture) ?? "";

   /// <summary>Der Zustand als Wort – das mehrdeutige Symbol vorn erklärt sich so.</summary>
   public string ConditionText =>
      Dalsario.Design.DalsarioTexts.Instance["Rettung.Zustand." + File.Condition];

   /// <summary>
   /// FindResource throws for a missing key, and the cast requires each symbol resource to be a
   /// string.
   /// </summary>
   public string Symbol => (string)Application.Current.FindResource(File.Condition switch
   {
      RecoveryCondition.Good => "Dalsario.Symbol.Erfolg",
      RecoveryCondition.Partial => "Dalsario.Symbol.Warnung",
      RecoveryCondition.Overwritten => "Dalsario.Symbol.Fehler",
      _ => "Dalsario.Symbol.Hinweis"
   });
}

/// <summary>
///    Eine Zeile für einen geborgenen Fund. Die Vorschau wird erst angefordert, wenn die Zeile
///    sie zum ersten Mal abfragt.
/// </summary>
public sealed class CarvedRow : INotifyPropertyChanged
{
   private readonly int _sectorSize;
   private readonly Action<CarvedRow> _requestThumbnail;
   private readonly string _area;
   private ImageSource? _thumbnail;
   private string _dimensions;
   private ExifInfo? _exif;
   private bool _requested;
   private bool _failed;

   public CarvedRow(CarvedFile file, int sectorSize, Action<CarvedRow> requestThumbnail, string area)
   {
      _sectorSize = sectorSize;
      _requestThumbnail = requestThumbnail;
      _area = area;
      _dimensions = "";
      File = file;
   }

   public event PropertyChangedEventHandler? PropertyChanged;

   public CarvedFile File { get; }
   public string SizeText => Core.FileSystem.ByteSize.Format(File.Length, CultureInfo.CurrentCulture);
   /// <summary>
   /// Sector number is the byte offset divided by the sector size, e.g. offset 1048576 at 512-byte
   /// sectors gives sector 2048. A sector size of zero throws here.
   /// </summary>
   public string PositionText => Dalsario.Design.DalsarioTexts.Instance.Format("Rettung.Position", File.Offset, File.Offset / _sectorSize);

   public ImageSource? Thumbnail
   {
      get
      {
         // Einmal gefragt – dann nicht bei jedem Neuzeichnen noch einmal.
         if (!_requested && FileCarver.IsImage(File))
         {
            // The flag is set before the request, so repeated or re-entrant getter calls never ask
            // twice. A failed preview is also never requested again.
            _requested = true;
            _requestThumbnail(this);
         }
         return _thumbnail;
      }
   }

   /// <summary>Format bei Bildern, das kurze Kennzeichen der Signatur sonst.</summary>
   public string Badge =>
       !FileCarver.IsImage(File) ? File.Extension.ToUpperInvariant() :
       _failed ? Dalsario.Design.DalsarioTexts.Instance["Rettung.Vorschau.Defekt"] : "";
   public string Dimensions => _dimensions;
   public ExifInfo? Exif => _exif;
   public DateTime? Taken => _exif?.Taken;
   public string TakenText => _exif is null ? "" : string.Join(" · ",
      new[] { _exif.Taken?.ToString("g", CultureInfo.CurrentCulture) ?? "", _exif.Camera }.Where(s => s.Length > 0));

   /// <summary>Der Bereich, in dem der Fund lag.</summary>
   public string AreaGroup => _area;

   /// <summary>Gruppe nach Kamera und Aufnahmemonat.</summary>
   public string CameraGroup =>
      _exif is { Camera: { Length: > 0 } camera } exif
         ? exif.Taken is { } taken ? camera + " · " + taken.ToString("MMMM yyyy", CultureInfo.CurrentCulture) : camera
         : _exif?.Taken is { } stamp
            ? Dalsario.Design.DalsarioTexts.Instance.Format("Rettung.Gruppe.OhneKamera", stamp.ToString("MMMM yyyy", CultureInfo.CurrentCulture))
            : Dalsario.Design.DalsarioTexts.Instance.Format("Rettung.Gruppe.OhneKameradaten", File.Kind);

   /// <summary>Sortierschlüssel der Kameragruppen: neueste Monate zuerst, ohne Datum zuletzt.</summary>
   public string CameraSort =>
       _exif?.Taken is { } taken ? "0" + (999999 - (taken.Year * 100 + taken.Month)).ToString("000000", CultureInfo.InvariantCulture) + CameraGroup : "1" + CameraGroup;

   /// <summary>Gruppe nach den Abmessungen des Bildes.</summary>
   public string DimensionGroup =>
       _dimensions.Length > 0 ? _dimensions : FileCarver.IsImage(File) ? Dalsario.Design.DalsarioTexts.Instance["Rettung.Gruppe.MassUnbekannt"] : Dalsario.Design.DalsarioTexts.Instance["Rettung.Gruppe.KeinBild"];

   /// <summary>
   ///    Übernimmt die EXIF-Angaben und, solange noch keine bekannt sind, die Abmessungen.
   /// </summary>
   public void SetDetails(ExifInfo? exif, (int Width, int Height)? size)
   {
      _exif = exif;
      // Sizes from here only fill an empty value. SetThumbnail overwrites it, so the decoded
      // image's size wins in either call order.
      if (size is { } dimensions && _dimensions.Length == 0)
      {
         _dimensions =
             $"{dimensions.Width} × {dimensions.Height}";
      }
      // These names must match the property names exactly, or bound views stop updating.
      // CameraSort subtracts year*100+month from 999999, e.g. March 2024 gives 202403 and then
      // 797596, so ascending text order puts the newest month first.
      foreach (string name in new[] { "Exif", "Taken", "TakenText", "CameraGroup", "CameraSort", "Dimensions", "DimensionGroup" })
      {
         PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
      }
   }

   /// <summary>
   ///    Setzt die Vorschau; fehlt das Bild, gilt der Fund als defekt, sonst gelten seine Maße.
   /// </summary>
   public void SetThumbnail(BitmapSource? image, int width, int height)
   {
      _thumbnail = image;
      // A missing image marks the find as broken, which Badge then shows. Earlier dimensions stay
      // as they were.
      _failed = image is null;
      if (image is not null)
         _dimensions = $"{width} × {height}";
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumbnail)));
      // Badge depends on _failed, so it must be raised with every new thumbnail.
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Badge)));
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Dimensions)));
   }
}

public sealed record CarveChoice(string Key, long MinSize, string Text);
public sealed record ScopeChoice(string Text, long Start, long Length, bool Whole, bool AllFiles = false);
public sealed record CarveGroup(string Key, string Name, string Facts, string Sort);
