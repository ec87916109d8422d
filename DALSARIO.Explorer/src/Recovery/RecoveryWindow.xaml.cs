using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using DALSARIO.Explorer.Core.FileSystem;
using DALSARIO.Explorer.Core.Hex;
using DALSARIO.Explorer.Core.Recovery;
using DALSARIO.Explorer.Core.Recovery.Carving;
using DALSARIO.Explorer.Core.Recovery.Ntfs;
using DALSARIO.Explorer.Core.Storage;
using Microsoft.Win32;

namespace DALSARIO.Explorer.Recovery;

/// <summary>
/// Stellt über das Datenträgerfenster gelöschte Dateien wieder her. Geprüft wird immer nur; etwas
/// geschrieben wird erst auf den Knopf „Wiederherstellen" hin. Die wiederhergestellten Dateien landen
/// nicht auf dem durchsuchten Datenträger sondern in einem freien Ordner.
/// </summary>
public partial class RecoveryWindow : Window
{
    // Der Abstand, ab dem zwei Funde als verschiedene Bereiche gelten.
    private const long AreaGap = 64L * 1024 * 1024;

    private readonly RecoveryTarget _target;
    private readonly IByteSource _root;
    private IByteSource _source;
    private readonly List<ScopeChoice> _scopes = [];
    private NtfsVolume? _volume;
    private long _scopeStart;          // Anfang des gewählten Bereichs im ganzen Datenträger
    private bool _allFiles;
    private bool _scopeLoading;
    private List<DeletedRow> _deleted = [];
    private readonly ObservableCollection<CarvedRow> _carved = [];
    private readonly Dictionary<string, int> _kinds = new(StringComparer.Ordinal);
    private readonly Channel<CarvedRow> _thumbQueue = Channel.CreateUnbounded<CarvedRow>(new UnboundedChannelOptions { SingleReader = true });
    private readonly CancellationTokenSource _closing = new();
    private readonly Channel<CarvedRow> _detailQueue = Channel.CreateUnbounded<CarvedRow>(new UnboundedChannelOptions { SingleReader = true });
    private readonly DispatcherTimer _groupTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private long _areaEnd = -1;           // Ende des bisher am weitesten reichenden Fundes
    private string _area = "";            // Name des gerade laufenden Bereichs
    /// <summary>
    /// Non-null exactly while a scan or a recovery runs. It is the window's single busy marker:
    /// CancelRunning and Scope_Changed check it, and closing the window cancels it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private ICollectionView? _carvedView;
    /// <summary>
    /// Raised on every selection change, so a preview decode that finishes late is dropped instead
    /// of replacing a newer one.
    /// </summary>
    private int _previewVersion;
    /// <summary>
    /// Set by scan progress and detail loads. The one-second timer rebuilds the group list only
    /// while it is set.
    /// </summary>
    private bool _groupsDirty;
    private string? _group;               // Gruppe, nach der gezeigt wird
    private int _areaNumber;
}
