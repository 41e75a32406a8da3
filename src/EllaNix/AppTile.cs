using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EllaNix.Core;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Cursors = System.Windows.Input.Cursors;
using Visibility = System.Windows.Visibility;

namespace EllaNix;

/// <summary>
/// One app as a tile: its catalogue entry plus everything known about it right now: what is
/// installed, what is available, what it costs. Updated in place, never rebuilt.
/// </summary>
public sealed class AppTile : INotifyPropertyChanged
{
    public CatalogApp App { get; }

    private InstalledInfo? _installed;
    private Version? _latest;
    private bool _isPro;
    private bool _busy;
    private bool _running;
    /// <summary>
    /// Starts indeterminate, so a bar shown before the first report spins rather than sitting at
    /// zero.
    /// </summary>
    private double _progress = -1; // <0 = indeterminate

    /// <param name="t">The language provider, so a tile does not have to reach into its
    /// window for words.</param>
    public AppTile(CatalogApp app, Func<string, string> t)
    {
        App = app;
        _t = t;
        // Frozen once; the tile's own colours do not follow the theme.
        AccentBrush = Frozen(app.Accent);
        TintBrush = Frozen(app.Tint);
        Icon = LoadIcon(app.Icon);
    }

    public InstalledInfo? Installed
    {
        get => _installed;
        // Each state setter raises the whole derived list through Refresh, because one value
        // changes many derived properties.
        set { _installed = value; Refresh(); }
    }

    public Version? Latest
    {
        get => _latest;
        set { _latest = value; Refresh(); }
    }

    public bool IsPro
    {
        get => _isPro;
        set { _isPro = value; Refresh(); }
    }

    public bool IsBusy
    {
        get => _busy;
        set { _busy = value; Refresh(); }
    }

    /// <summary>Whether the app is running; shown as a badge on an installed tile.</summary>
    public bool IsRunning
    {
        get => _running;
        // The equality guard skips the full Refresh when the same value is written again.
        set { if (_running != value) { _running = value; Refresh(); } }
    }

    /// <summary>The what's-new notes, keyed by language.</summary>
    public Dictionary<string, string> Notes
    {
        get => _notes;
        set { _notes = value; Refresh(); }
    }
    private Dictionary<string, string> _notes = new();

    /// <summary>The notes in the asked language, falling back to English.</summary>
    public string? NotesFor(string lang) =>
        _notes.TryGetValue(lang, out var t) ? t : _notes.TryGetValue("en", out var e) ? e : null;

    /// <summary>0..1, or negative for indeterminate.</summary>
    public double Progress
    {
        get => _progress;
        // Progress skips Refresh and raises only the three properties that depend on it, since it
        // may change often during a transfer.
        set { _progress = value; Changed(); Changed(nameof(ProgressValue)); Changed(nameof(ProgressIndeterminate)); }
    }

    // Status, kept by TileStatus.

    private readonly TileStatus _status = new();

    /// <summary>Shows <paramref name="key"/>; returns an id <see cref="ClearStatus"/> matches.</summary>
    public int SetStatus(string key, bool error = false, params object[] args)
    {
        // The id lets a finished operation clear only its own message. ClearStatus raises change
        // events only when TileStatus reports a removal.
        var id = _status.Set(key, error, args);
        StatusChanged();
        return id;
    }

    public void ClearStatus(int id)
    {
        if (_status.Clear(id)) StatusChanged();
    }

    private void StatusChanged()
    {
        Changed(nameof(StatusText));
        Changed(nameof(StatusVisibility));
        Changed(nameof(StatusIsError));
    }

    // Derived

    public TileState State
    {
        get
        {
            // With nothing installed the state is NotInstalled, whatever the latest version is.
            if (_installed is null) return TileState.NotInstalled;
            return AppVersions.IsNewer(_latest, _installed.Version) ? TileState.UpdateAvailable : TileState.Installed;
        }
    }

    public bool IsInstalled => _installed is not null;

    public string Name => App.Name;
    /// <summary>
    /// An empty name falls back to "?" so the avatar is never blank.
    /// </summary>
    public string Letter => App.Name.Length > 0 ? App.Name.Substring(0, 1) : "?";
    /// <summary>The app's own icon, decoded once and frozen; null when the catalogue names none or
    /// the resource is missing, which keeps the letter avatar.</summary>
    public ImageSource? Icon { get; }
    public Visibility IconVisibility => Icon is null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility LetterVisibility => Icon is null ? Visibility.Visible : Visibility.Collapsed;
    public Brush AccentBrush { get; }
    public Brush TintBrush { get; }
    /// <summary>
    /// Reads the static current language, so after a language switch the value only updates through
    /// Refresh.
    /// </summary>
    public string Description => App.Description(MainWindow.CurrentLang);

    public Visibility NewVisibility =>
        App.IsNew(DateTime.Today) ? Visibility.Visible : Visibility.Collapsed;
    public string NewText => _t("badge_new");
    public Visibility RunningVisibility =>
        _running && _installed is not null ? Visibility.Visible : Visibility.Collapsed;
    public string RunningText => _t("running");

    /// <summary>The card's own link to the what's-new notes, when an update has them.</summary>
    public Visibility NotesVisibility =>
        State == TileState.UpdateAvailable && NotesFor(MainWindow.CurrentLang) is not null
            ? Visibility.Visible : Visibility.Collapsed;
    public string NotesLinkText => _t("whats_new_link");
    public string MenuTip => _t("tip_menu");
    /// <summary>Only for a paid app that is not unlocked; otherwise <c>null</c>, so no tooltip
    /// appears.</summary>
    public string? BadgeTip => App.IsPaid && !_isPro ? _t("tip_pro") : null;
    public Cursor BadgeCursor => App.IsPaid && !_isPro ? Cursors.Hand : Cursors.Arrow;

    /// <summary>The search box and the category filter together. The search covers the name,
    /// every description and the Pro features in the current language.</summary>
    public bool Matches(string search, string category)
    {
        // "all" is the wildcard category. The category filter applies even when the search is
        // empty.
        if (category != "all" && App.Category != category) return false;
        if (string.IsNullOrWhiteSpace(search)) return true;
        var cmp = CultureInfo.InvariantCulture.CompareInfo;
        var q = search.Trim();
        // Case and accents are ignored: "cafe" finds "Café". Descriptions are searched in every
        // language, but Pro features only in the current one.
        const CompareOptions options = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
        return cmp.IndexOf(App.Name, q, options) >= 0 ||
               App.Desc.Values.Any(d => cmp.IndexOf(d, q, options) >= 0) ||
               App.ProFeatures(MainWindow.CurrentLang).Any(f => cmp.IndexOf(f, q, options) >= 0);
    }

    public string BadgeText => App.IsPaid
        ? (_isPro ? _t("badge_pro") : _t("badge_locked"))
        : _t("badge_free");

    /// <summary>The badge's palette, by the same boolean its dot is</summary>
    public string BadgeKind => App.IsPaid ? (_isPro ? "pro" : "locked") : "free";

    public string VersionText
    {
        get
        {
            return State switch
            {
                TileState.Installed       => string.Format(_t("ver_installed"), Fmt(_installed!.Version)),
                TileState.UpdateAvailable => string.Format(_t("ver_update"), Fmt(_installed!.Version), Fmt(_latest)),
                _                         => _latest is null ? _t("ver_none") : string.Format(_t("ver_latest"), Fmt(_latest)),
            };
        }
    }

    /// <summary>Highlighted when an update is available.</summary>
    public bool VersionHighlighted => State == TileState.UpdateAvailable;

    public string VersionShort
    {
        get
        {
            return State switch
            {
                TileState.Installed       => string.Format(_t("ver_short"), Fmt(_installed!.Version)),
                TileState.UpdateAvailable => $"{Fmt(_installed!.Version)}  →  {Fmt(_latest)}",
                _                         => "",
            };
        }
    }

    /// <summary>The highlighted version line doubles as the notes link.</summary>
    public bool HasNotes => State == TileState.UpdateAvailable && NotesFor(MainWindow.CurrentLang) is not null;
    public Cursor NotesCursor => HasNotes ? Cursors.Hand : Cursors.Arrow;
    public string? NotesTip => HasNotes ? _t("whats_new_link") : null;

    public Visibility UpdateVisibility => State == TileState.UpdateAvailable && !_busy
        ? Visibility.Visible : Visibility.Collapsed;
    public string UpdateText => _t("btn_update");

    // The primary button reflects the state.
    public string PrimaryText => State switch
    {
        TileState.Installed       => _t("btn_open"),
        TileState.UpdateAvailable => _t("btn_update"),
        _                         => _t("btn_install"),
    };

    /// <summary>Disabled while an operation runs on this tile.</summary>
    public bool PrimaryEnabled => !_busy;

    /// <summary>When an update is pending, offer both update and open rather than one misleading button.</summary>
    public Visibility OpenAlsoVisibility => State == TileState.UpdateAvailable && !_busy
        ? Visibility.Visible : Visibility.Collapsed;
    public string OpenText => _t("btn_open");
    public string WebText => _t("btn_web");
    public string WebTip => _t("tip_web");

    public Visibility ProgressVisibility => _busy ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// A ProgressBar takes 0..100: 0.42 shows as 42. Indeterminate shows 0 under the spinning bar.
    /// </summary>
    public double ProgressValue => _progress < 0 ? 0 : _progress * 100;
    public bool ProgressIndeterminate => _progress < 0;

    public string StatusText => _status.Text(_t);
    public Visibility StatusVisibility => _status.IsEmpty ? Visibility.Collapsed : Visibility.Visible;
    public bool StatusIsError => _status.IsError;

    /// <summary>
    /// Re-reads everything derived, e.g. after a language change.
    /// </summary>
    public void Refresh()
    {
        // Every derived property must be listed here, or it goes stale after a state change.
        // Progress and the status properties raise their own events instead.
        foreach (var p in new[]
        {
            nameof(State), nameof(IsInstalled), nameof(Description), nameof(BadgeText), nameof(BadgeKind),
            nameof(VersionText), nameof(VersionShort), nameof(VersionHighlighted), nameof(HasNotes), nameof(NotesCursor), nameof(NotesTip),
            nameof(UpdateVisibility), nameof(UpdateText), nameof(PrimaryText), nameof(PrimaryEnabled), nameof(OpenAlsoVisibility),
            nameof(OpenText), nameof(WebText), nameof(WebTip), nameof(ProgressVisibility), nameof(IsBusy),
            nameof(NewVisibility), nameof(NewText), nameof(RunningVisibility), nameof(RunningText),
            nameof(NotesVisibility), nameof(NotesLinkText), nameof(MenuTip), nameof(BadgeTip), nameof(BadgeCursor), nameof(IsRunning),
            nameof(StatusText),
        }) Changed(p);
    }

    private readonly Func<string, string> _t;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>Display form of a version: the fourth part only when it is non-zero.</summary>
    private static string Fmt(Version? v)
    {
        if (v is null) return "?";
        if (v.Build < 0) return v.ToString();
        // Display only; comparison still uses the full Version.
        return v.Revision > 0 ? v.ToString(4) : v.ToString(3);
    }

    internal static SolidColorBrush Frozen(string hex)
    {
        // A colour string that cannot be parsed throws out of the tile's constructor.
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Frozen brushes can be shared across bindings without change tracking.
        b.Freeze();
        return b;
    }

    /// <summary>The app's icon from the Icons resources, one frame picked and frozen; null when
    /// it is missing or cannot be decoded.</summary>
    private static ImageSource? LoadIcon(string? file)
    {
        if (string.IsNullOrEmpty(file)) return null;
        try
        {
            // Any exception from a missing or undecodable resource ends in the catch below and
            // returns null.
            var info = Application.GetResourceStream(new Uri("pack://application:,,,/Icons/" + file));
            if (info?.Stream is not { } s) return null;
            using (s)
            {
                var dec = new IconBitmapDecoder(
                    s, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                // The largest frame up to 128 px, else the smallest there is.
                var frames = dec.Frames.Where(fr => fr.PixelWidth <= 128).ToArray();
                // Frames of 16, 32, 48 and 256 px give 48. Frames of only 256 and 512 px give 256.
                var f = frames.Length > 0 ? frames.MaxBy(fr => fr.PixelWidth)! : dec.Frames.MinBy(fr => fr.PixelWidth)!;
                // Freezing makes the decoded frame usable from any thread and stops it from
                // changing.
                f.Freeze();
                return f;
            }
        }
        catch { return null; }
    }
}
