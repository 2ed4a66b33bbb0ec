/*
 * Holds the bindable data for a grouped location list: each LocationGroup carries a title, an
 * optional hint and its rows, and each LocationRow holds the display state of one row. Row setters
 * raise notifications for the computed Visibility, opacity and brush properties that depend on
 * them, so bound UI refreshes when the source flag actually changes. Flag images and ping text
 * come from Format helpers.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using SolnoRo.Core.Subscription;

namespace SolnoRo.WinUI.Pages;

public sealed class LocationGroup
{
    public required string Title { get; init; }

    /// <summary>
    /// Hint defaults to an empty string, so the hint stays collapsed unless a non-empty value is
    /// supplied.
    /// </summary>
    public Visibility HintVisibility =>
        string.IsNullOrEmpty(Hint) ? Visibility.Collapsed : Visibility.Visible;

    public string Hint { get; init; } = "";
    public required List<LocationRow> Rows { get; init; }
}

public sealed class LocationRow : ObservableObject
{
    public LocationRow(string id) => Id = id;

    public string Id { get; }

    /// <summary>
    /// Item and Group raise no change notification, so the UI does not see later reassignments.
    /// </summary>
    public ServerItem? Item { get; set; }

    public CountryGroup? Group { get; set; }

    private bool _hasChevron;

    public bool HasChevron
    {
        get => _hasChevron;
        // ChevronVisibility is computed, so it has to be announced by hand, and only when
        // SetProperty reports a real change.
        set { if (SetProperty(ref _hasChevron, value)) OnPropertyChanged(nameof(ChevronVisibility)); }
    }

    public Visibility ChevronVisibility => HasChevron ? Visibility.Visible : Visibility.Collapsed;

    private bool _showsPing;

    public bool ShowsPing
    {
        get => _showsPing;
        set { if (SetProperty(ref _showsPing, value)) OnPropertyChanged(nameof(RingVisibility)); }
    }

    /// <summary>
    /// The ring shows only while both ShowsPing and IsPinging are true; either one false collapses
    /// it.
    /// </summary>
    public Visibility RingVisibility =>
        !ShowsPing || !IsPinging ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Не меняет высоту строки (в отличие от Collapsed).
    /// </summary>
    public double PingOpacity => IsPinging ? 0.3 : 1;

    private bool _isPinging;

    public bool IsPinging
    {
        get => _isPinging;
        set
        {
            if (SetProperty(ref _isPinging, value))
            {
                OnPropertyChanged(nameof(PingOpacity));
                OnPropertyChanged(nameof(RingVisibility));
            }
        }
    }

    private string _name = "";

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    private string _subtitle = "";

    public string Subtitle
    {
        get => _subtitle;
        set => SetProperty(ref _subtitle, value);
    }

    private string _glyph = "";

    public string Glyph
    {
        get => _glyph;
        set => SetProperty(ref _glyph, value);
    }

    private ImageSource? _flag;
    private string? _flagCode;
    /// <summary>
    /// _flagLoaded separates "never loaded" from a cached null code, so a first SetFlag(null) still
    /// loads and notifies.
    /// </summary>
    private bool _flagLoaded;

    public ImageSource? Flag => _flag;
    public Visibility GlyphVisibility => _flag is null ? Visibility.Visible : Visibility.Collapsed;

    public void SetFlag(string? countryCode)
    {
        if (_flagLoaded && countryCode == _flagCode)
        {
            return; // строки перерисовываются чаще, чем меняется страна
        }

        _flagLoaded = true;
        _flagCode = countryCode;
        _flag = Format.Flag(countryCode);
        OnPropertyChanged(nameof(Flag));
        OnPropertyChanged(nameof(GlyphVisibility));
    }

    private string _ping = "";

    public string Ping
    {
        get => _ping;
        private set => SetProperty(ref _ping, value);
    }

    /// <summary>
    /// When ShowsPing is false the text is blanked whatever ms is; changing ShowsPing later does
    /// not refresh Ping, so SetPing must be called again.
    /// </summary>
    public void SetPing(int? ms) => Ping = ShowsPing ? Format.Ping(ms) : "";

    private bool _isSelected;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
            {
                OnPropertyChanged(nameof(CheckVisibility));
                OnPropertyChanged(nameof(Border));
            }
        }
    }

    public Visibility CheckVisibility => IsSelected ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The brush is looked up by key in application resources on every read.
    /// </summary>
    public Brush Border =>
        (Brush)Application.Current.Resources[IsSelected ? "OrrisGreenBrush" : "OrrisStrokeBrush"];
}
