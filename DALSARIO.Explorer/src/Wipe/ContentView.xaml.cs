/*
 * Wraps one disk for the wipe screen's list by combining disk data, an optional ATA identity, a
 * SMART report and a block reason into display text and protocol records. Where the identity has a
 * non-empty value it wins over the disk's own value. Selection and progress state raise
 * PropertyChanged so bound controls update. The text properties are recomputed on each read and
 * raise no notifications of their own.
 */
using Dalsario.Design;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DALSARIO.Explorer.Core.Smart;
using DALSARIO.Explorer.Core.Storage;
using DALSARIO.Explorer.Core.Wipe;

namespace DALSARIO.Explorer.Wipe;

/// <summary>Eine Zeile der Laufwerksliste – live, inklusive SMART-Status.</summary>
public sealed class WipeDiskRow : INotifyPropertyChanged
{
    /// <summary>
    /// Backing fields for the only mutable, notifying state of the row; disk, identity, SMART and
    /// block data are fixed at construction.
    /// </summary>
    private bool _isSelected;
    private double _fraction;
    private string _progressText = "";
    private bool _showsProgress;

    public WipeDiskRow(DiskInfo disk, AtaIdentity? identity, SmartReport smart, WipeBlock block)
    {
        Disk = disk;
        Identity = identity;
        Smart = smart;
        Block = block;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public DiskInfo Disk { get; }
    public AtaIdentity? Identity { get; }
    public SmartReport Smart { get; }
    public WipeBlock Block { get; }

    /// <summary>Lässt sich dieses Laufwerk überhaupt auswählen?</summary>
    public bool CanSelect => Block == WipeBlock.None && !ShowsProgress;
    public bool IsBlocked => Block != WipeBlock.None;
    /// <summary>
    /// A null identity or an empty model string falls back to Disk.FriendlyName; SerialNumber below
    /// does the same with the trimmed disk serial.
    /// </summary>
    public string Model => Identity?.Model is { Length: > 0 } m ? m : Disk.FriendlyName;
    public string SerialNumber => Identity?.SerialNumber is { Length: > 0 } s ? s : Disk.SerialNumber.Trim();

    /// <summary>SSD vs. HDD – SATA sagt es über die Drehzahl, die übrigen über den Medientyp.</summary>
    public string Media =>
        Identity?.RotationRate == 1 ? "SSD" :
        Identity?.RotationRate is > 1 ? "HDD" :
        Disk.Media switch { MediaKind.Hdd => "HDD", MediaKind.Ssd => "SSD", _ => "?" };

    /// <summary>Titelzeile: Nummer, Modell und Größe des Laufwerks.</summary>
    public string Title =>
        DalsarioTexts.Instance.Format("Loeschen.Zeile", Disk.Number, Model, WipeReport.Size(Disk.Size));

    /// <summary>Seriennummer, Firmware, Bus, Medium und Partitionen in einer Zeile.</summary>
    public string Details
    {
        get
        {
            var t = DalsarioTexts.Instance;
            // An empty serial is shown as a dash so the serial slot is never blank.
            var parts = new List<string> { t.Format("Loeschen.Seriennummer", SerialNumber.Length > 0 ? SerialNumber : "–") };
            if (Identity?.Firmware is { Length: > 0 } f) parts.Add(t.Format("Loeschen.Firmware", f));
            parts.Add($"{Disk.BusType} · {Media}");
            // Only partitions with a drive letter or a non-empty label are listed, for example "C:
            // System"; if none qualify, a formatted partition count is shown instead.
            var partitions = Disk.Partitions.Where(p => p.DriveLetter is not null || p.Label.Length > 0)
                .Select(p => (p.DriveLetter is { } c ? $"{c}: " : "") + p.Label).ToList();
            parts.Add(partitions.Count > 0 ? string.Join(", ", partitions) : t.Format("Loeschen.Partitionen", Disk.Partitions.Count));
            return string.Join(" · ", parts);
        }
    }

    /// <summary>Das Laufwerk, wie es ins Protokoll eingeht.</summary>
    public WipeDisk RecordedDisk => new(Model, SerialNumber, Identity?.Firmware ?? "", Disk.BusType, Media,
        Disk.Size, Disk.LogicalSectorSize, Disk.SerialNumber.Trim(), FormFactors.FromAta(Identity?.FormFactor), Identity?.Transport ?? "");

    /// <summary>Die SMART-Werte fürs Protokoll; ein leerer Bericht wird als null erfasst, nicht als leerer Eintrag.</summary>
    public WipeSmart? RecordedSmart => Smart is { IsEmpty: false } ? WipeSmart.From(Smart) : null;

    /// <summary>
    /// Uses the same WipeSmart.From conversion as RecordedSmart, so the screen shows the values
    /// that go into the protocol.
    /// </summary>
    public string SmartLine => Smart is { IsEmpty: false } ? WipeReport.SmartText(WipeSmart.From(Smart)) : DalsarioTexts.Instance["Loeschen.KeinSmart"];
    /// <summary>
    /// The text key is built from the enum name, so every WipeBlock value other than None needs a
    /// matching text entry.
    /// </summary>
    public string BlockText => Block == WipeBlock.None ? "" : DalsarioTexts.Instance["Loeschen.Gesperrt." + Block];

    /// <summary>Ausgewählt – nur, wenn das Laufwerk sich überhaupt anfassen lässt.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        // The value is ANDed with CanSelect when set, so selecting a blocked or busy row stores
        // false; an existing selection is not cleared when ShowsProgress later turns true.
        set => Set(ref _isSelected, value && CanSelect);
    }

    public double Fraction { get => _fraction; set => Set(ref _fraction, value); }
    public string ProgressText { get => _progressText; set => Set(ref _progressText, value); }
    /// <summary>
    /// CanSelect depends on ShowsProgress and has no setter of its own, so its change is raised
    /// here.
    /// </summary>
    public bool ShowsProgress { get => _showsProgress; set { Set(ref _showsProgress, value); OnChanged(nameof(CanSelect)); } }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values return early without notifying; the property name comes from the calling
        // property through CallerMemberName.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        OnChanged(name);
    }

    private void OnChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
