/*
 * Lets the user pick a physical disk and then either time file reads and writes on one of its
 * drive letters or read its whole surface (or a sample of it), showing the results as a bar table,
 * a colour map of blocks and a speed curve. LoadDisksAsync fills the disk list when the window
 * loads and on refresh, and each selection rebuilds the details, the drive-letter list and the
 * estimated scan time. The field _cts is set only while a benchmark or scan runs, so it also
 * serves as the busy flag: a second click on the running button cancels instead of starting.
 * Progress callbacks come back on the UI thread through Progress<T> and update the map, the class
 * counts, the curve and the status bar. ShowDemoForSnapshot fills every view with fixed sample
 * data and sets _demo so a later disk load leaves it alone.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using DALSARIO.Explorer.Cloning;
using DALSARIO.Explorer.Core.Benchmark;
using DALSARIO.Explorer.Core.Cloning;
using DALSARIO.Explorer.Core.FileSystem;
using DALSARIO.Explorer.Core.Smart;
using DALSARIO.Explorer.Core.Storage;
using DALSARIO.Explorer.Core.Wipe;
using DALSARIO.Explorer.Wipe;
using DALSARIO.Explorer.Core.Hex;
using BadRange=DALSARIO.Explorer.Core.Cloning.BadRange;
using DiskInfo=DALSARIO.Explorer.Core.Storage.DiskInfo;
using Point=System.Windows.Point;

namespace DALSARIO.Explorer.DiskTest;

public partial class DiskTestWindow : Window
{
    /// <summary>Sizes offered for the speed measurement.</summary>
    static readonly long[] TestSizes = [256L * 1024 * 1024, 1L << 30, 4L << 30];

    // Map geometry: fixed, so the bitmap never depends on the size of the platter.
    const int MapColumns = 100, MapRows = 25;

    /// <summary>
    /// One pixel per slice of the disk: the block range is spread evenly over these 2,500 pixels,
    /// whatever the disk size.
    /// </summary>
    readonly WriteableBitmap _map = new(MapColumns, MapRows, 96, 96, PixelFormats.Bgra32, null);
    /// <summary>
    /// Per pixel, the highest ReadClass value painted so far, or -1 while untouched; Paint compares
    /// against it so a worse class is never overwritten by a better one.
    /// </summary>
    readonly int[] _mapClass = new int[MapColumns * MapRows];
    /// <summary>
    /// Curve points with X as the fraction of the disk read (0 to 1) and Y as MB/s; filled live
    /// during a full scan and replaced by the scan result's curve.
    /// </summary>
    readonly List<Point> _curve = [];
    /// <summary>
    /// Disk number to preselect on the first load, used only while nothing is selected yet.
    /// </summary>
    readonly int? _startDisk;
    /// <summary>
    /// One row per ReadClass in enum order, so index i here matches index i of the progress and
    /// result count arrays.
    /// </summary>
    readonly List<ClassRow> _classes;

    /// <summary>
    /// Non-null exactly while an operation runs; it is disposed and reset in each operation's
    /// finally block.
    /// </summary>
    CancellationTokenSource? _cts;
    /// <summary>
    /// Set by ShowDemoForSnapshot; it stops LoadDisksAsync from replacing the sample data.
    /// </summary>
    bool _demo;

    public DiskTestWindow(int? startDisk = null)
    {
        InitializeComponent();
        _startDisk = startDisk;

        var t = Dalsario.Design.DalsarioTexts.Instance;
        Title = t["Plattentest.Titel"];
        BenchButtonText.Text = t["Plattentest.GeschwindigkeitStarten"];
        ScanButtonText.Text = t["Plattentest.LesetestStarten"];

        // Bench_Click reads TestSizes by SelectedIndex, so this list must keep the same order;
        // index 1 preselects 1 GiB.
        SizeBox.ItemsSource = TestSizes.Select(s => ByteSize.Format(s, CultureInfo.CurrentCulture)).ToList();
        SizeBox.SelectedIndex = 1;

        _classes = Enum.GetValues<ReadClass>().Select(c => new ClassRow(c, ClassBrush(c))).ToList();
        ClassList.ItemsSource = _classes;

        MapImage.Source = _map;
        // Starts with a blank map and a table of dashes, so the layout does not jump once results
        // arrive.
        ClearMap();
        ShowBench([]);
        SetStatus(t["Status.Bereit"], null);

        // Closing only cancels; the window still closes, and the running operation's finally block
        // runs once its awaited task ends.
        Closing += (_, e) =>
        {
            if(_cts is not null) _cts.Cancel();
        };
        // Deferred to Loaded so disk enumeration starts after the window is shown.
        Loaded += async (_, _) => await LoadDisksAsync();
    }

    /// <summary>
    /// Null when the list is empty or nothing is selected.
    /// </summary>
    DiskChoice? Selected => DiskBox.SelectedItem as DiskChoice;

    async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadDisksAsync();

    /// <summary>Disk and partition data once on entering and again for the refresh button.
    /// SMART is optional: a disk without readable SMART is still listed, since its speed and
    /// its partitions can be tested all the same.</summary>
    async Task LoadDisksAsync()
    {
        if(_demo) return;
        var t = Dalsario.Design.DalsarioTexts.Instance;
        RefreshButton.IsEnabled = false;
        // A progress of -1 shows an indeterminate bar while the disks are read.
        SetStatus(t["Loeschen.Liest"], -1);
        try
        {
            // Keeps the current disk across a refresh; on the first load this falls back to
            // _startDisk, and if that number is gone the first disk is taken.
            var previous = Selected?.Disk.Number ?? _startDisk;
            // Disk enumeration, SMART and ATA identify all run off the UI thread; only the
            // resulting list is set on the combo box.
            var disks = await Task.Run(async () =>
            {
                var found = await DiskReader.ReadAsync(CancellationToken.None);
                IReadOnlyList<SmartReport> reports;
                // A SMART failure leaves an empty report list, so every disk is still listed, just
                // without SMART data.
                try { reports = SmartReader.Read(); }
                catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or System.Management.ManagementException)
                { reports = []; }
                // Each disk is paired with its ATA identity and with the SMART report of the same
                // disk number, or null when no report matches.
                return found.OrderBy(d => d.Number).Select(
                    d => new DiskChoice(d, AtaPassThrough.Identify(d.Number),
                        reports.FirstOrDefault(r => r.DiskNumber == d.Number))).ToList();
            });
            DiskBox.ItemsSource = disks;
            DiskBox.SelectedItem = disks.FirstOrDefault(c => c.Disk.Number == previous) ?? disks.FirstOrDefault();
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or System.Management.ManagementException)
        {
            // The old list stays in place when reading fails.
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Plattentest.FehlerTitel"], ex.Message);
        }
        finally
        {
            // Refresh stays disabled if an operation was started while the disks were being read.
            RefreshButton.IsEnabled = _cts is null;
            SetStatus(t["Status.Bereit"], null);
        }
    }

    void Disk_Changed(object sender, SelectionChangedEventArgs e)
    {
        var t = Dalsario.Design.DalsarioTexts.Instance;
        // With no selection the details and volume list are emptied and the mode text keeps its
        // previous value.
        if(Selected is not { } choice)
        {
            DiskDetails.Text = "";
            VolumeBox.ItemsSource = null;
            return;
        }
        // What is fixed about the disk: serial and firmware.
        var facts = new List<string>();
        // The serial from ATA identify wins when it is non-empty; otherwise the disk's own serial
        // is used, and nothing is shown when both are empty.
        var serial = choice.Identity?.SerialNumber is { Length: > 0 } s ? s : choice.Disk.SerialNumber;
        if(serial.Length > 0) facts.Add(t.Format("Loeschen.Seriennummer", serial));
        if(choice.Identity?.Firmware is { Length: > 0 } fw) facts.Add(t.Format("Loeschen.Firmware", fw));
        // What ailed the disk: a drive without SMART is no reason to refuse it.
        facts.Add(choice.Smart is { IsEmpty: false } sm
            ? WipeReport.SmartText(WipeSmart.From(sm))
            : t["Loeschen.KeinSmart"]);
        // System or boot disks are flagged but not refused; the benchmark writes only into files
        // on a volume.
        if(choice.Disk.IsSystem || choice.Disk.IsBoot) facts.Add(t["Plattentest.WindowsPlatte"]);
        DiskDetails.Text = string.Join(" · ", facts);

        // Every drive letter the disk carries; drives that currently have none are not offered,
        // since there is nothing to write there.
        var volumes = choice.Disk.Partitions
            .Where(p => p.DriveLetter is not null && p.RootPath is not null)
            .Select(p => new VolumeChoice(p.RootPath!,
                t.Format("Plattentest.LaufwerkZeile", p.DriveLetter!.Value,
                    p.Label.Length > 0 ? p.Label : p.FileSystem,
                    ByteSize.Format(p.FreeSpace!.Value, CultureInfo.CurrentCulture)),
                p.FreeSpace!.Value))
            .ToList();
        VolumeBox.ItemsSource = volumes;
        // Preselects the volume with the most free space, as the one most likely to fit the test
        // file.
        VolumeBox.SelectedItem = volumes.OrderByDescending(v => v.Free).FirstOrDefault();
        // Requires both an idle window and at least one drive letter on this disk.
        BenchButton.IsEnabled = _cts is null && volumes.Count > 0;
        UpdateModeTexts();
    }

    async void Bench_Click(object sender, RoutedEventArgs e)
    {
        // The same button starts and cancels; when an operation is running this click only
        // requests cancellation.
        if(_cts is not null) { _cts.Cancel(); return; }
        var t = Dalsario.Design.DalsarioTexts.Instance;
        if(VolumeBox.SelectedItem is not VolumeChoice volume)
        {
            ShowNotice("Dalsario.Hinweis.Warnung", "Dalsario.Symbol.Warnung", t["Plattentest.FehlerTitel"], t["Plattentest.KeinLaufwerk"]);
            return;
        }
        // Math.Max guards against SelectedIndex being -1 when nothing is selected.
        var size = TestSizes[Math.Max(0, SizeBox.SelectedIndex)];
        // Demands 256 MiB of headroom beyond the test size: a 1 GiB test needs 1,342,177,280 bytes
        // free.
        if(volume.Free < size + 256L * 1024 * 1024)
        {
            ShowNotice("Dalsario.Hinweis.Warnung", "Dalsario.Symbol.Warnung", t["Plattentest.FehlerTitel"],
                t.Format("Plattentest.ZuWenigPlatz", volume.Root.TrimEnd('\\'),
                    ByteSize.Format(size + 256L * 1024 * 1024, CultureInfo.CurrentCulture)));
            return;
        }
        Notice.Visibility = Visibility.Collapsed;
        _cts = new CancellationTokenSource();
        SetBusy(true, BenchButtonText);
        var results = new List<BenchmarkResult>();
        var progress = new Progress<BenchmarkProgress>(p =>
        {
            // Overall progress treats the enum value as the test's position: test index 2 of 6 at
            // half way gives (2 + 0.5) / 6 ≈ 0.42.
            var overall = ((int)p.Test + p.Fraction) / Enum.GetValues<BenchmarkTest>().Length;
            SetStatus(t.Format("Plattentest.Misst",
                t["Plattentest.Test." + p.Test], p.CurrentMegabytesPerSecond.ToString("N1", CultureInfo.CurrentCulture)),
                overall);
        });
        try
        {
            var done = await FileBenchmark.RunAsync(volume.Root,
                new BenchmarkOptions(size, 1024 * 1024, 4096, null), progress, _cts.Token);
            results.AddRange(done);
            ShowBench(results);
            ShowNotice("Dalsario.Hinweis.Erfolg", "Dalsario.Symbol.Erfolg", t["Plattentest.GeschwindigkeitFertig"],
                t.Format("Plattentest.GeschwindigkeitFertigText", volume.Root.TrimEnd('\\')));
        }
        catch(OperationCanceledException)
        {
            // On cancel the table keeps its previous results, since ShowBench is only called after
            // a finished run.
            ShowNotice("Dalsario.Hinweis", "Dalsario.Symbol.Hinweis", t["Plattentest.Abgebrochen"], t["Plattentest.AbgebrochenText"]);
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException)
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Plattentest.FehlerTitel"], ex.Message);
        }
        finally
        {
            // _cts is cleared before SetBusy(false) so the buttons and refresh see the idle state.
            _cts.Dispose();
            _cts = null;
            SetBusy(false, BenchButtonText);
            SetStatus(t["Status.Bereit"], null);
        }
    }

    /// <summary>Six rows of bars, one per test; sequential and random tests stand on one scale
    /// each, so neither is squeezed flat by the order of magnitude between them.</summary>
    void ShowBench(IReadOnlyList<BenchmarkResult> results)
    {
        var t = Dalsario.Design.DalsarioTexts.Instance;
        // The whole table is rebuilt on every call, so it can be called repeatedly with new or
        // empty results.
        BenchGrid.Children.Clear();
        BenchGrid.RowDefinitions.Clear();
        BenchGrid.ColumnDefinitions.Clear();
        // Five columns: name, bar, MB/s, IOPS and latency; -1 marks the bar column, which takes
        // all remaining width as a star column.
        foreach(var width in new[] { 280d, -1d, 100d, 100d, 110d })
            BenchGrid.ColumnDefinitions.Add(new ColumnDefinition
                { Width = width < 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(width) });
        BenchGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Places a text cell in the grid; head cells are semibold and dimmed.
        void Cell(string text, int row, int column, bool head = false, bool right = false)
        {
            var tb = new TextBlock
            {
                Text = text, Margin = new Thickness(0, 4, 8, 4),
                FontWeight = head ? FontWeights.SemiBold : FontWeights.Normal,
                TextAlignment = right ? TextAlignment.Right : TextAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            if(head) tb.SetResourceReference(TextBlock.ForegroundProperty, "Dalsario.Gedimmt");
            Grid.SetRow(tb, row);
            Grid.SetColumn(tb, column);
            BenchGrid.Children.Add(tb);
        }

        Cell(t["Plattentest.Spalte.Test"], 0, 0, head: true);
        Cell(t["Plattentest.Spalte.Mbs"], 0, 2, head: true, right: true);
        Cell(t["Plattentest.Spalte.Iops"], 0, 3, head: true, right: true);
        Cell(t["Plattentest.Spalte.Latenz"], 0, 4, head: true, right: true);

        var tests = Enum.GetValues<BenchmarkTest>();
        // Each bar is measured against the fastest result of its own group.
        var sequentialMax = results.Where(r => r.IsSequential).Select(r => r.MegabytesPerSecond).DefaultIfEmpty(1).Max();
        // DefaultIfEmpty(1) keeps Max from throwing when a group has no results, as when the table
        // is first shown empty.
        var randomMax = results.Where(r => !r.IsSequential).Select(r => r.MegabytesPerSecond).DefaultIfEmpty(1).Max();
        for(int i = 0; i < tests.Length; i++)
        {
            var row = i + 1;
            BenchGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // A test without a result gets an empty track and dashes in all three number columns.
            var result = results.FirstOrDefault(r => r.Test == tests[i]);
            Cell(t["Plattentest.Test." + tests[i]], row, 0);
            var track = new Border { Height = 14, CornerRadius = new CornerRadius(3),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            track.SetResourceReference(Border.BackgroundProperty, "Dalsario.Linie");
            if(result is not null)
            {
                // Share of the group maximum: with a sequential maximum of 66.3 MB/s, a 61.8 MB/s
                // result fills about 93 % of its track.
                var share = result.MegabytesPerSecond / (result.IsSequential ? sequentialMax : randomMax);
                var bar = new Border { HorizontalAlignment = HorizontalAlignment.Left,
                    CornerRadius = new CornerRadius(3) };
                // Read results use the accent colour and write results the turquoise one.
                bar.SetResourceReference(Border.BackgroundProperty, result.IsRead ? "Dalsario.Akzent" : "Dalsario.Tuerkis");
                track.Child = bar;
                // Width is set on SizeChanged because ActualWidth is 0 until layout; Math.Max
                // keeps even a tiny result visible as a 2-pixel sliver.
                track.SizeChanged += (_, _) => bar.Width = Math.Max(2, track.ActualWidth * share);
            }
            Grid.SetRow(track, row);
            Grid.SetColumn(track, 1);
            BenchGrid.Children.Add(track);
            Cell(result is null ? "–" : result.MegabytesPerSecond.ToString("N1", CultureInfo.CurrentCulture), row, 2, right: true);
            Cell(result is null ? "–" : result.Iops.ToString("N0", CultureInfo.CurrentCulture), row, 3, right: true);
            Cell(result is null ? "–" : Latency(result.AverageLatency), row, 4, right: true);
        }
    }

    /// <summary>
    /// Below one millisecond the value is shown in microseconds without decimals (0.35 ms gives
    /// "350 µs"), otherwise in milliseconds with two decimals (16.9 ms gives "16.90 ms").
    /// </summary>
    static string Latency(TimeSpan latency)
        => latency.TotalMilliseconds < 1
            ? (latency.TotalMilliseconds * 1000).ToString("N0", CultureInfo.CurrentCulture) + " µs"
            : latency.TotalMilliseconds.ToString("N2", CultureInfo.CurrentCulture) + " ms";

    void Mode_Changed(object sender, RoutedEventArgs e) => UpdateModeTexts();

    /// <summary>The full surface scan always covers every sector, so its duration is estimated
    /// from the chosen disk and the read rate model, not measured before the scan starts.</summary>
    void UpdateModeTexts()
    {
        // The handler can run before FullText is assigned, so it returns until the element exists.
        if(FullText is null) return;
        if(Selected is not { } choice) return;
        var t = Dalsario.Design.DalsarioTexts.Instance;
        // A fixed rate of 400 MB/s for SSDs and 120 MB/s otherwise: 80,026,361,856 bytes at 120
        // MB/s give about 667 seconds, roughly 11 minutes.
        var rate = choice.Media == "SSD" ? 400d : 120d;
        FullText.Text = t.Format("Plattentest.VollstaendigDauer", WipeReport.Size(choice.Disk.Size),
            CloneWindow.Duration(TimeSpan.FromSeconds(choice.Disk.Size / (rate * 1e6))));
    }

    async void Scan_Click(object sender, RoutedEventArgs e)
    {
        // As with the benchmark, a click during any running operation only cancels it.
        if(_cts is not null) { _cts.Cancel(); return; }
        var t = Dalsario.Design.DalsarioTexts.Instance;
        if(Selected is not { } choice) return;
        var disk = choice.Disk;
        var mode = FullRadio.IsChecked == true ? ScanMode.Full : ScanMode.Sample;
        // Never read past the last whole sector; a physical disk refuses any other request.
        var sector = Math.Max(512, disk.LogicalSectorSize);
        // Rounds down to whole sectors: 1,000,000,000 bytes with 4,096-byte sectors becomes
        // 244,140 sectors, that is 999,997,440 bytes.
        var length = disk.Size / sector * sector;
        // The block count is kept for Paint, which maps each reported block index onto a map
        // pixel.
        var blocks = SurfaceScanner.BlockCount(length);

        Notice.Visibility = Visibility.Collapsed;
        // Map, class counts, curve and facts are all reset before the new scan so nothing from a
        // previous run remains.
        ClearMap();
        foreach(var row in _classes) row.Count = 0;
        _curve.Clear();
        DrawCurve();
        ScanFacts.Text = "";
        _cts = new CancellationTokenSource();
        SetBusy(true, ScanButtonText);

        // The live curve is sampled once a second, not per block, since the block counter
        // can fire tens of thousands of times.
        var lastDone = 0L;
        // lastTime measures the interval since the last curve point; started measures the whole
        // scan for the time estimate.
        var lastTime = System.Diagnostics.Stopwatch.StartNew();
        var started = System.Diagnostics.Stopwatch.StartNew();
        var progress = new Progress<ScanProgress>(p =>
        {
            Paint(p.Block, blocks, p.Class);
            // Counts are copied by index, relying on _classes and p.Counts sharing the ReadClass
            // order.
            for(var i = 0; i < _classes.Count; i++) _classes[i].Count = p.Counts[i];
            var fraction = p.Done / (double)p.Total;
            if(mode == ScanMode.Full && lastTime.Elapsed.TotalSeconds >= 1)
            {
                // Treats Done as mebibytes and converts to decimal megabytes per second: 120 MiB
                // read in 1.0 s gives about 125.8 MB/s.
                var speed = (p.Done - lastDone) * (1024 * 1024d) / 1e6 / lastTime.Elapsed.TotalSeconds;
                _curve.Add(new Point(fraction, speed));
                DrawCurve();
                lastDone = p.Done;
                lastTime.Restart();
            }
            // Remaining time scales elapsed time by what is left: 10 minutes at 25 % gives 30
            // minutes; below 0.1 % no estimate is shown, as it would swing wildly.
            var remaining = fraction > 0.001
                ? TimeSpan.FromSeconds(started.Elapsed.TotalSeconds * (1 - fraction) / fraction) : (TimeSpan?)null;
            SetStatus(t.Format("Plattentest.Liest",
                fraction.ToString("P1", CultureInfo.CurrentCulture),
                p.MegabytesPerSecond.ToString("N0", CultureInfo.CurrentCulture),
                remaining is { } r ? CloneWindow.Duration(r) : "–"), fraction);
        });
        try
        {
            ScanResult result;
            // Reads the disk from offset 0 over the rounded length; the using block disposes the
            // source before the result is shown.
            using(var source = new DiskByteSource(disk.Number, 0, length, sector, false, choice.Title, ByteSourceKind.Disk))
                result = await SurfaceScanner.ScanAsync(source, mode, progress, _cts.Token);
            // A cancelled scan also arrives here as a result rather than an exception, and
            // ShowScanResult reports it as cancelled.
            ShowScanResult(result, sector);
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Plattentest.FehlerTitel"], ex.Message);
        }
        finally
        {
            _cts.Dispose();
            _cts = null;
            SetBusy(false, ScanButtonText);
            SetStatus(t["Status.Bereit"], null);
        }
    }

    void ShowScanResult(ScanResult result, int sector)
    {
        var t = Dalsario.Design.DalsarioTexts.Instance;
        for(var i = 0; i < _classes.Count; i++) _classes[i].Count = result.Counts[i];
        // The final curve replaces the live one when it has at least two points, spread evenly on
        // X: four values land at 0.25, 0.5, 0.75 and 1.0.
        if(result.SpeedCurve.Count > 1)
        {
            _curve.Clear();
            for(var i = 0; i < result.SpeedCurve.Count; i++)
                _curve.Add(new Point((i + 1.0) / result.SpeedCurve.Count, result.SpeedCurve[i]));
            DrawCurve();
        }
        var facts = new List<string>
        {
            t.Format("Plattentest.Gelesen", WipeReport.Size(result.BytesRead), WipeReport.Size(result.Length)),
            t.Format("Plattentest.Dauer", CloneWindow.Duration(result.Duration),
                result.AverageMegabytesPerSecond.ToString("N0", CultureInfo.CurrentCulture)),
            t.Format("Plattentest.Langsamster", Latency(result.MaxLatency))
        };
        // Bad ranges are reported in sectors: an offset of 42,991,616,000 bytes with 512-byte
        // sectors is LBA 83,968,000.
        if(result.BadSectors.Count > 0)
        {
            facts.Add(t.Format("Plattentest.Unlesbar", result.BadBytes / sector, WipeReport.Size(result.BadBytes)));
            foreach(var area in result.BadSectors.Take(5))
                facts.Add(t.Format("Plattentest.Lba", area.Offset / sector, area.Length / sector));
            // At most five ranges are listed; the rest are summed into one line with their count.
            if(result.BadSectors.Count > 5)
                facts.Add(t.Format("Plattentest.Weitere", result.BadSectors.Count - 5));
        }
        ScanFacts.Text = string.Join("\n", facts);

        // Slow, VerySlow and Critical blocks together decide the warning verdict.
        var slow = result.Counts[(int)ReadClass.Slow] + result.Counts[(int)ReadClass.VerySlow] + result.Counts[(int)ReadClass.Critical];
        // Verdict priority: cancelled, then unreadable sectors, then slow blocks, else good, with
        // a separate good text for a sample scan.
        if(result.Cancelled)
            ShowNotice("Dalsario.Hinweis", "Dalsario.Symbol.Hinweis", t["Plattentest.Abgebrochen"], t["Plattentest.LesetestAbgebrochen"]);
        else if(result.BadSectors.Count > 0)
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Plattentest.ErgebnisDefekt"],
                t.Format("Plattentest.ErgebnisDefektText", result.BadBytes / sector));
        else if(slow > 0)
            ShowNotice("Dalsario.Hinweis.Warnung", "Dalsario.Symbol.Warnung", t["Plattentest.ErgebnisLangsam"],
                t.Format("Plattentest.ErgebnisLangsamText", slow));
        else
            ShowNotice("Dalsario.Hinweis.Erfolg", "Dalsario.Symbol.Erfolg", t["Plattentest.ErgebnisGut"],
                t[result.Mode == ScanMode.Full ? "Plattentest.ErgebnisGutText" : "Plattentest.ErgebnisGutStichprobe"]);
    }

    // === The map ==========================================================

    /// <summary>Cold to alarm, from the quickest read to a sector that never came back.</summary>
    static Brush ClassBrush(ReadClass cls)
    {
        // Every class without its own arm, such as Error, falls to the default colour.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(cls switch
        {
            ReadClass.Fast => "#3FD3B6",
            ReadClass.Normal => "#22A06B",
            ReadClass.Slow => "#EAB308",
            ReadClass.VerySlow => "#F97316",
            ReadClass.Critical => "#DC2626",
            _ => "#7F1D1D"
        }));
        // A frozen brush is read-only and can be shared; Paint only reads its Color.
        brush.Freeze();
        return brush;
    }

    void ClearMap()
    {
        // -1 lies below every class value, so the first paint of each pixel always takes.
        Array.Fill(_mapClass, -1);
        var background = new int[MapColumns * MapRows];
        // unchecked is needed because the literal exceeds int.MaxValue; every pixel gets the same
        // opaque background colour.
        Array.Fill(background, unchecked((int)0xFF3A4250));
        // Stride is the byte width of one row: 100 pixels times 4 bytes.
        _map.WritePixels(new Int32Rect(0, 0, MapColumns, MapRows), background, MapColumns * 4, 0);
    }

    /// <summary>Colours the disk block; of two blocks landing in the same pixel the more
    /// troubled one keeps it, so a single bad sector is never painted over by a good neighbour.</summary>
    void Paint(long block, long blocks, ReadClass cls)
    {
        // Scales the block index onto 2,500 pixels: block 5,000 of 10,000 lands on pixel 1,250,
        // which is column 50 of row 12; the Min keeps the last block inside the bitmap.
        var pixel = (int)Math.Min(MapColumns * MapRows - 1, block * MapColumns * MapRows / Math.Max(1, blocks));
        // A pixel already holding an equal or worse class is left as it is.
        if(_mapClass[pixel] >= (int)cls) return;
        _mapClass[pixel] = (int)cls;
        var c = ((SolidColorBrush)ClassBrush(cls)).Color;
        // Packs alpha, red, green and blue into one int, which in little-endian memory is the byte
        // order Bgra32 expects.
        int[] colour = [c.A << 24 | c.R << 16 | c.G << 8 | c.B];
        _map.WritePixels(new Int32Rect(pixel % MapColumns, pixel / MapColumns, 1, 1), colour, 4, 0);
    }

    void Curve_SizeChanged(object sender, SizeChangedEventArgs e) => DrawCurve();

    /// <summary>The graph is a polyline in the canvas, scaled to the fastest point measured so far.</summary>
    void DrawCurve()
    {
        CurveCanvas.Children.Clear();
        // Needs at least two points and a laid-out canvas; Curve_SizeChanged draws again once the
        // canvas has a size.
        if(_curve.Count < 2 || CurveCanvas.ActualWidth <= 0) return;
        // 10 % headroom over the peak, and at least 1 so a flat zero curve does not divide by
        // zero: a peak of 66 MB/s puts the top at 72.6.
        var max = Math.Max(1, _curve.Max(p => p.Y)) * 1.1;
        var width = CurveCanvas.ActualWidth;
        var height = CurveCanvas.ActualHeight;
        var line = new Polyline
        {
            StrokeThickness = 1.5,
            Points = new PointCollection(_curve.Select(
                p => new Point(p.X * width, height - p.Y / max * height)))
        };
        line.SetResourceReference(Shape.StrokeProperty, "Dalsario.Akzent");
        CurveCanvas.Children.Add(line);
        // The label divides the headroom out again, so it shows the measured peak.
        var scale = new TextBlock { Text = Dalsario.Design.DalsarioTexts.Instance.Format("Plattentest.KurveMax", (max / 1.1).ToString("N0", CultureInfo.CurrentCulture)),
            FontSize = 11 };
        scale.SetResourceReference(TextBlock.ForegroundProperty, "Dalsario.Gedimmt");
        // Measured by hand so DesiredSize is known before layout, which places the label in the
        // bottom-right corner.
        scale.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(scale, width - scale.DesiredSize.Width - 6);
        Canvas.SetTop(scale, height - scale.DesiredSize.Height - 2);
        CurveCanvas.Children.Add(scale);
    }

    // === Busy and notices =================================================

    void SetBusy(bool busy, AccessText running)
    {
        var t = Dalsario.Design.DalsarioTexts.Instance;
        DiskBox.IsEnabled = VolumeBox.IsEnabled = SizeBox.IsEnabled = RefreshButton.IsEnabled = !busy;
        SampleRadio.IsEnabled = FullRadio.IsEnabled = !busy;
        // The button of the running operation stays enabled so it can act as the cancel button.
        BenchButton.IsEnabled = !busy || running == BenchButtonText;
        ScanButton.IsEnabled = !busy || running == ScanButtonText;
        BenchButtonText.Text = busy && running == BenchButtonText ? t["Plattentest.Abbrechen"] : t["Plattentest.GeschwindigkeitStarten"];
        ScanButtonText.Text = busy && running == ScanButtonText ? t["Plattentest.Abbrechen"] : t["Plattentest.LesetestStarten"];
        // Once idle, the benchmark button depends on whether any drive letter is listed, while the
        // scan button stays enabled.
        if(!busy) BenchButton.IsEnabled = VolumeBox.Items.Count > 0;
    }

    void SetStatus(string text, double? progress)
    {
        StatusText.Text = text;
        StatusProgress.Visibility = progress is null ? Visibility.Collapsed : Visibility.Visible;
        // Negative progress means an indeterminate bar, null hides the bar, and any other value is
        // shown as is.
        StatusProgress.IsIndeterminate = progress is < 0;
        StatusProgress.Value = progress is >= 0 ? progress.Value : 0;
    }

    void ShowNotice(string style, string symbol, string title, string text)
    {
        Notice.Style = (Style)FindResource(style);
        NoticeSymbol.Text = (string)FindResource(symbol);
        NoticeTitle.Text = title;
        NoticeText.Text = text;
        Notice.Visibility = Visibility.Visible;
    }

    // === Snapshot =========================================================

    internal void ShowDemoForSnapshot()
    {
        // Set first, so the LoadDisksAsync triggered by Loaded returns without replacing the
        // sample disk.
        _demo = true;
        var disk = new DiskInfo(2, "WDC WD800JD-75MSA3", "USB", MediaKind.Hdd, PartitionStyle.Mbr,
            80026361856, false, false, false, DiskHealth.Healthy, [
                new PartitionInfo(1, 'H', 1048576, 80000000000, PartitionRole.Data, false, false,
                    "GELÖSCHT 2026-11-26", "NTFS", 79900000000, null)
            ], 512, "");
        var smart = new SmartReport(2, 31, null, 34114, 17, null, null, null, false, [
            new SmartAttribute(5, 200, 200, 0, 140), new SmartAttribute(9, 54, 54, 34114, 0)]);
        var choice = new DiskChoice(disk,
            new AtaIdentity("WDC WD800JD-75MSA3", "WD-WMAM9ARE6681", "10.01E04", null, 7200, null, ""),
            smart);
        // Selecting the sample disk runs Disk_Changed, which fills the details and the volume
        // list.
        DiskBox.ItemsSource = new[] { choice };
        DiskBox.SelectedItem = choice;

        // Six plausible rows, in the right order, so the bars show a spinning disk's shape:
        // sequential far above random.
        ShowBench([
            new BenchmarkResult(BenchmarkTest.SequentialWrite, 61.8, 59, TimeSpan.FromMilliseconds(16.9), 1u << 30, TimeSpan.FromSeconds(17)),
            new BenchmarkResult(BenchmarkTest.SequentialRead, 66.3, 63, TimeSpan.FromMilliseconds(15.8), 1u << 30, TimeSpan.FromSeconds(16)),
            new BenchmarkResult(BenchmarkTest.Random4KWrite, 1.1, 271, TimeSpan.FromMilliseconds(3.7), 5u << 20, TimeSpan.FromSeconds(5)),
            new BenchmarkResult(BenchmarkTest.Random4KRead, 0.5, 118, TimeSpan.FromMilliseconds(8.5), 2u << 20, TimeSpan.FromSeconds(5)),
            new BenchmarkResult(BenchmarkTest.Random4KWriteQ32, 1.3, 322, TimeSpan.FromMilliseconds(99), 6u << 20, TimeSpan.FromSeconds(5)),
            new BenchmarkResult(BenchmarkTest.Random4KReadQ32, 0.8, 196, TimeSpan.FromMilliseconds(163), 4u << 20, TimeSpan.FromSeconds(5))
        ]);

        // A surface scan in midflight: most of the disk still unread, a weak stretch in the middle
        // already classified, one block the disk refuses at all.
        var blocks = SurfaceScanner.BlockCount(disk.Size);
        // Indexed by ReadClass value, like the count rows.
        var counts = new long[6];
        var random = new Random(4);
        // Paints every seventh block of the first 60 % and counts each painted block as seven.
        for(long block = 0; block < blocks * 6 / 10; block += 7)
        {
            var cls = block > 30000 && block < 30100 ? ReadClass.VerySlow
                : block == 41000 ? ReadClass.Error
                : random.Next(40) == 0 ? ReadClass.Normal : ReadClass.Fast;
            Paint(block, blocks, cls);
            counts[(int)cls] += 7;
        }
        for(var i = 0; i < _classes.Count; i++) _classes[i].Count = counts[i];
        // Sixty points on X from 0.01 to 0.60, matching the 60 % of the map that is painted.
        for(var i = 1; i <= 60; i++)
            _curve.Add(new Point(i / 100.0, 66 - i * 0.25 + random.NextDouble() * 4 - (i is > 37 and < 40 ? 30 : 0)));
        // Deferred to Loaded priority because DrawCurve returns early while the canvas has no
        // width.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            DrawCurve();
            if(Environment.GetEnvironmentVariable("DALSARIO_EXPLORER_SNAPSHOT_SCROLL") == "1")
                Form.ScrollToEnd();
        });
        ScanFacts.Text = Dalsario.Design.DalsarioTexts.Instance.Format("Plattentest.Unlesbar", 8, WipeReport.Size(4096))
            + "\n" + Dalsario.Design.DalsarioTexts.Instance.Format("Plattentest.Lba", 83968000, 8);
        // The status bar is set to 60 %, matching the painted share of the map.
        SetStatus(Dalsario.Design.DalsarioTexts.Instance.Format("Plattentest.Liest", "60,0 %", "64", "8 min"), 0.6);
    }
}
