/*
 * Shows the app state's server catalog as sectioned rows: auto choices, countries grouped from
 * locations, LTE and special servers. When a country is opened the page shows only that country's
 * servers, and while the search box has text it shows filtered sections instead. Rebuild
 * recomputes groups and sections and reuses LocationRow objects cached by id, so selection, ping
 * and subtitle changes update existing rows in place. A section keeps its previous order when its
 * set of rows is unchanged. State events are attached on Loaded and detached on Unloaded, and ping
 * results update single rows and the groups containing them. Clicking a row either opens a
 * multi-server country or selects a server, navigates home and connects.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SolnoRo.Core.Subscription;
using SolnoRo.WinUI.Services;
using ServerKind = SolnoRo.Core.Subscription.ServerKind;

namespace SolnoRo.WinUI.Pages;

public sealed partial class LocationsPage : Page
{
    AppState State => App.Current.State;

    /// <summary>По ключу — выбор и пинг перерисовывают только свои строки.</summary>
    readonly Dictionary<string, LocationRow> _rows = new();
    /// <summary>
    /// Sections as last built, each with its title, hint and ordered rows. Rebuild compares against
    /// it to keep order, and ShowGroups turns it into the bound view.
    /// </summary>
    List<FullGroup> _full = [];
    /// <summary>
    /// Countries built from Location servers with the "loc:" key prefix, while the LTE list is
    /// built from Lte servers. FindGroup searches both lists.
    /// </summary>
    List<CountryGroup> _countries = [];
    List<CountryGroup> _lteCountries = [];

    /// <summary>Открытая страна: "loc:KZ" или "lte:RU" — LTE той же страны не перемешаны с серверами.</summary>
    string? _shownKey, _open;

    /// <summary>
    /// Порядок по пингу зафиксирован: после первых пингов строки больше не переставляются
    /// и не прыгают под курсором
    /// </summary>
    bool _pingOrdered;

    public LocationsPage()
    {
        InitializeComponent();

        // Handlers are attached on every Loaded and detached on Unloaded, so they are never
        // attached twice and the page ignores state changes while unloaded.
        Loaded += (_, _) =>
        {
            State.PropertyChanged += OnStateChanged;
            State.PingMeasured += OnPingMeasured;
            State.PingsUpdated += OnPingsUpdated;
            Rebuild();
            // Pinging starts only when no pings are known and the catalog has servers. The task is
            // not awaited, and its results arrive through PingMeasured and PingsUpdated.
            if (State.Pings.IsEmpty && !State.Catalog.IsEmpty)
                _ = State.PingAllAsync();
        };
        Unloaded += (_, _) =>
        {
            State.PropertyChanged -= OnStateChanged;
            State.PingMeasured -= OnPingMeasured;
            State.PingsUpdated -= OnPingsUpdated;
        };
    }

    void OnStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(AppState.Catalog):
                Rebuild();
                break;
            case nameof(AppState.Selected):
                // A selection change only toggles flags on cached rows, with no rebuild, so order
                // and scroll position stay put.
                foreach (var row in _rows.Values) row.IsSelected = IsSelected(row);
                break;
            case nameof(AppState.Refreshing):
                UpdateStatus();
                break;
            case nameof(AppState.Pinging):
                foreach (var row in _rows.Values) row.IsPinging = State.Pinging;
                break;
            case nameof(AppState.Vpn):
                // Автовыбор показывает в подписи сервер, к которому подключились
                foreach (var row in _rows.Values.Where(r => r.Group == null && r.Item!.Kind == ServerKind.Auto))
                    row.Subtitle = Subtitle(row.Item!);
                break;
        }
    }

    /// <summary>Группа выбрана, когда выбран любой её сервер.</summary>
    bool IsSelected(LocationRow row)
    {
        // Selecting server "x" marks its own row and every country row whose group contains "x".
        // With nothing selected, no row is marked.
        var id = State.Selected?.Id;
        return id != null && (row.Group?.Contains(id) ?? row.Id == id);
    }

    void OnPingMeasured(string id, int? ms)
    {
        // A server shown only inside a collapsed country may have no row of its own, so only the
        // group loop below reacts to it.
        if (_rows.TryGetValue(id, out var row))
        {
            row.SetPing(ms);
            row.IsPinging = false;
        }
        // Группа показывает лучший пинг своих серверов
        foreach (var group in _rows.Values.Where(r => r.Group?.Contains(id) ?? false))
            group.SetPing(LocationGrouping.BestPing(group.Group!, State.Pings));
    }

    void OnPingsUpdated()
    {
        foreach (var row in _rows.Values) row.IsPinging = false;
        // Rows are resorted only until the order is fixed. Rebuild sets _pingOrdered once a
        // ping-sorted section is reordered while any ping exists, and after that updates only
        // clear the spinners.
        if (!_pingOrdered && State.Pings.Values.Any(v => v != null))
            Rebuild(resort: true);
    }

    /// <summary>Не пропинговавшие — в конец.</summary>
    int PingOrder(ServerItem item) => State.Pings.TryGetValue(item.Id, out var ms) && ms != null ? ms.Value : int.MaxValue;

    void Rebuild(bool resort = false)
    {
        var catalog = State.Catalog;
        // Locations are ordered by ping, then by name, before they are handed to ByCountry.
        var locations = catalog.OfKind(ServerKind.Location).OrderBy(PingOrder).ThenBy(Format.Name).ToList();
        _countries = LocationGrouping.ByCountry(locations, "loc:").ToList();
        _lteCountries = LocationGrouping.LteByCountry(catalog.OfKind(ServerKind.Lte)).ToList();

        // Открытая страна пропала из списка — возвращаемся к общему
        if (_open != null && FindGroup(_open) == null)
            _open = null;

        var query = SearchBox.Text?.Trim() ?? "";

        // Порядок секций: раскрытая страна, результат поиска или основной список
        var sections = new List<(string Title, string Hint, List<object> Children, bool PingSorted)>();
        // An opened country gives a single section of its servers filtered by the query. Only a
        // non-LTE country is marked ping-sorted, and only an LTE country gets the method hint.
        if (_open is { } open)
        {
            var group = FindGroup(open)!;
            var lte = open.StartsWith("lte:");
            sections.Add((L.CountryName(group.Code), lte ? L.MethodHint : "",
                group.Items.Where(i => Match(i, query)).Cast<object>().ToList(), !lte));
        }
        else if (query.Length > 0)
        {
            // Each Search call returns matching groups plus a second list of items that is
            // appended right after those groups.
            var (countries, loose) = LocationGrouping.Search(_countries, query);
            var (lteCountries, lteLoose) = LocationGrouping.Search(_lteCountries, query);
            sections.Add((L.SectionAuto, "", catalog.OfKind(ServerKind.Auto).Where(i => Match(i, query)).Cast<object>().ToList(), false));
            sections.Add((L.SectionLocations, "", countries.Cast<object>().Concat(loose).ToList(), false));

            // Крым — в конец раздела LTE
            var crimea = LocationGrouping.Crimea(catalog.Items);
            var lte = catalog.OfKind(ServerKind.AutoLte).Where(i => Match(i, query)).Cast<object>()
                .Concat(lteCountries).Concat(lteLoose).ToList();
            if (crimea is { } c && Match(c, query)) lte.Add(c);
            sections.Add((L.SectionLte, "", lte, false));
            sections.Add((L.SectionSpecial, "", catalog.OfKind(ServerKind.Special).Where(i => Match(i, query)).Cast<object>().ToList(), false));
        }
        else
        {
            sections.Add((L.SectionAuto, "", catalog.OfKind(ServerKind.Auto).Cast<object>().ToList(), false));
            sections.Add((L.SectionCountries, "", _countries.Cast<object>().ToList(), true));
            var crimea = LocationGrouping.Crimea(catalog.Items);
            var lte = catalog.OfKind(ServerKind.AutoLte).Cast<object>().ToList();
            // With the IsCrimea setting on, Crimea goes before the LTE countries; otherwise it
            // goes after them.
            if (crimea != null && State.Settings.IsCrimea) lte.Add(crimea);
            lte.AddRange(_lteCountries);
            if (crimea != null && !State.Settings.IsCrimea) lte.Add(crimea);
            sections.Add((L.SectionLte, L.SectionLteHint, lte, false));
            sections.Add((L.SectionSpecial, "", catalog.OfKind(ServerKind.Special).Cast<object>().ToList(), false));
        }

        // Есть хоть один пинг — порядок по пингу можно зафиксировать
        var ping = State.Pings.Values.Any(v => v != null);

        var nextFull = new List<FullGroup>();
        // Ids already placed. A row reached from two sections stays only in the first, and this
        // set later decides which cached rows survive.
        var seen = new HashSet<string>();
        foreach (var (title, hint, children, pingSorted) in sections)
        {
            if (children.Count == 0) continue;
            var rows = new List<LocationRow>(children.Count);
            foreach (var child in children)
            {
                // Inside an opened country, server rows get inCountry so LTE subtitles drop a name
                // that repeats the country.
                var row = child is CountryGroup country ? RowFor(country) : RowFor((ServerItem)child, _open != null);
                if (seen.Add(row.Id)) rows.Add(row);
            }

            // Тот же набор строк, что показан сейчас, — сохраняем прежний порядок,
            // чтобы строки не скакали под курсором
            var previous = _full.FirstOrDefault(f => f.Title == title);
            // If the previous order was [A,B,C] and the new order is [C,A,B] with the same ids,
            // the section stays A,B,C unless resort is requested.
            if (!resort && previous != null && previous.Rows.Count == rows.Count &&
                previous.Rows.Select(r => r.Id).ToHashSet().SetEquals(rows.Select(r => r.Id)))
            {
                var byId = rows.ToDictionary(r => r.Id);
                rows = previous.Rows.Select(r => byId[r.Id]).ToList();
            }
            else if (pingSorted)
                _pingOrdered = ping;

            nextFull.Add(new FullGroup(title, hint, rows));
        }

        // Строки, которых больше нет в списке, забываем
        foreach (var id in _rows.Keys.Where(id => !seen.Contains(id)).ToList())
            _rows.Remove(id);
        // _full must be assigned before ShowGroups, which builds the view and its key from it.
        _full = nextFull;

        ShowGroups();
        UpdateBackBar();
        UpdateStatus();
    }

    /// <summary>Страна бывает двух видов — обычная и LTE: один код ключом не отличает</summary>
    CountryGroup? FindGroup(string key) =>
        _countries.FirstOrDefault(g => g.Key == key) ?? _lteCountries.FirstOrDefault(g => g.Key == key);

    /// <summary>Пустой запрос матчит всё — без отдельной ветки</summary>
    static bool Match(ServerItem i, string query) =>
        query.Length == 0 || LocationGrouping.ItemMatches(i, query) ||
        Format.Name(i).Contains(query, StringComparison.OrdinalIgnoreCase) ||
        i.CountryCode is { } code && CountryNames.Matches(code, query);

    /// <summary>
    /// Returns the cached row or creates one carrying the current pinging flag. The RowFor callers
    /// then set its display fields, so reuse keeps the bound object while refreshing its content.
    /// </summary>
    LocationRow Row(string id)
    {
        if (!_rows.TryGetValue(id, out var row))
        {
            row = new LocationRow(id) { IsPinging = State.Pinging };
            _rows[id] = row;
        }
        return row;
    }

    LocationRow RowFor(CountryGroup g)
    {
        // The "country:" prefix keeps group rows from colliding with server ids in the shared
        // dictionary.
        var row = Row("country:" + g.Key);
        var lte = g.Key.StartsWith("lte:");
        row.Group = g;
        row.Item = g.Items[0];
        row.ShowsPing = true;
        // Only groups without a single server get a chevron, and clicking one opens the country
        // instead of connecting.
        row.HasChevron = g.Single == null;
        row.Name = L.CountryName(g.Code);

        string subtitle;
        if (lte)
        {
            // The LTE subtitle joins methods with " · ", then appends the single server's name
            // unless it only repeats the country name.
            subtitle = string.Join(" · ", g.Methods.Select(L.Method));
            if (g.Single is { } one && !SameAsCountry(one, g.Code))
                subtitle = subtitle.Length > 0 ? subtitle + " · " + Format.Name(one) : Format.Name(one);
        }
        else if (g.Single is { } server)
        {
            var name = SameAsCountry(server, g.Code) ? "" : Format.Name(server);
            // Empty parts are dropped: a name that equals the country plus labels "WG" gives just
            // "WG".
            subtitle = string.Join(" · ", new[] { name, server.ProtocolLabels }.Where(x => x.Length > 0));
        }
        else
        {
            // A group with three cities shows the city count text, then the distinct server names
            // separated by commas.
            subtitle = L.Cities(g.Cities.Count) + " · " +
                       string.Join(", ", g.Items.Select(Format.Name).Distinct());
        }
        row.Subtitle = subtitle;

        row.SetFlag(g.Code);
        row.Glyph = "\uE909"; // MapPin
        row.SetPing(LocationGrouping.BestPing(g, State.Pings));
        row.IsSelected = IsSelected(row);
        return row;
    }

    /// <summary>Сервер назван так же, как его страна — название не повторяем</summary>
    static bool SameAsCountry(ServerItem item, string code) =>
        string.Equals(item.Name, CountryNames.Name(code, ru: true), StringComparison.OrdinalIgnoreCase) ||
        string.Equals(item.NameEn, CountryNames.Name(code, ru: false), StringComparison.OrdinalIgnoreCase);

    LocationRow RowFor(ServerItem item, bool inCountry)
    {
        var row = Row(item.Id);
        // Auto and AutoLte rows hide the ping and use the server glyph instead of the map pin.
        var special = item.Kind is ServerKind.Auto or ServerKind.AutoLte;

        row.Item = item;
        row.Group = null;
        row.HasChevron = false;
        row.ShowsPing = !special;

        // Crimea is checked first, so it gets its fixed name and hint whatever its kind.
        if (item.IsCrimea)
        {
            row.Name = L.CrimeaName;
            row.Subtitle = L.CrimeaHint;
        }
        else if (item.Kind == ServerKind.Lte && item.LteMethod is { } method)
        {
            row.Name = L.Method(method);
            // Внутри страны её название в подписи не повторяем
            row.Subtitle = inCountry && item.CountryCode != null && SameAsCountry(item, item.CountryCode) ? "" : Format.Name(item);
        }
        else
        {
            row.Name = Format.Name(item);
            row.Subtitle = Subtitle(item);
        }

        row.SetFlag(item.CountryCode);
        row.Glyph = special ? "\uE945" : "\uE909"; // Server / MapPin
        // A server with no recorded ping shows null.
        row.SetPing(State.Pings.TryGetValue(item.Id, out var ping) ? ping : null);
        row.IsSelected = IsSelected(row);
        return row;
    }

    string? Subtitle(ServerItem item)
    {
        // Автовыбор при подключении показывает, куда подключились
        var vpn = State.Vpn;
        // The auto row names the current server only when connected through the fastest choice
        // with a known server. Otherwise it uses the ordinary subtitle.
        if (item.Kind == ServerKind.Auto && vpn.Fastest && vpn.Status == Core.Connection.VpnStatus.Connected && vpn.Item is { } via)
            return L.FastestNow(Format.Where(via));

        return Format.Subtitle(item);
    }

    /// <summary>Новый ItemsSource сбрасывает прокрутку — меняем его, только когда изменился состав строк.</summary>
    void ShowGroups()
    {
        var view = new List<LocationGroup>();
        var key = new System.Text.StringBuilder();
        foreach (var full in _full)
        {
            // Titles are uppercased only for display, while the key uses the raw title.
            view.Add(new LocationGroup { Title = full.Title.ToUpperInvariant(), Hint = full.Hint, Rows = full.Rows });
            key.Append(full.Title).Append('|');
            foreach (var row in full.Rows) key.Append(row.Id).Append(',');
            key.Append(';');
        }

        // The key lists titles and row ids in order, for example "Auto|a,b,;". An equal key means
        // the same row objects in the same order are already bound, so the source is left alone.
        var shown = key.ToString();
        if (shown == _shownKey) return;
        _shownKey = shown;

        Groups.Source = view;
        ServerList.ItemsSource = Groups.View;
    }

    void UpdateBackBar()
    {
        // The bar shows only while the opened country still exists in the current groups.
        var group = _open != null ? FindGroup(_open) : null;
        BackBar.Visibility = group != null ? Visibility.Visible : Visibility.Collapsed;
        if (group == null) return;

        BackTitle.Text = L.CountryName(group.Code) + (group.Key.StartsWith("lte:") ? " · LTE" : "");
        BackFlag.Source = Format.Flag(group.Code);
    }

    void UpdateStatus()
    {
        var catalog = State.Catalog;
        // The spinner runs only while the catalog is empty and refreshing, and the empty panel
        // appears only when it is empty and idle.
        Loading.IsActive = catalog.IsEmpty && State.Refreshing;
        EmptyPanel.Visibility = catalog.IsEmpty && !State.Refreshing ? Visibility.Visible : Visibility.Collapsed;

        // Expiry is detected from notice text containing either word, or from the user's
        // subscription status.
        var expired = catalog.Notices.Any(n => n.Contains("истек", StringComparison.OrdinalIgnoreCase) || n.Contains("expired", StringComparison.OrdinalIgnoreCase))
            || State.User?.SubscriptionStatus == "expired";
        // The title text is always set, but it is visible only when the subscription has expired.
        EmptyTitle.Visibility = EmptyRenew.Visibility = expired ? Visibility.Visible : Visibility.Collapsed;
        EmptyTitle.Text = L.SubscriptionExpired;
        // Precedence is expiry hint, then catalog notices joined by newlines, then the no-servers
        // text.
        EmptyText.Text = expired ? L.SubscriptionExpiredHint
                       : catalog.Notices.Count > 0 ? string.Join("\n", catalog.Notices)
                       : L.NoServers;
    }

    /// <summary>
    /// Every text change rebuilds. With a country open, the query filters that country's servers.
    /// </summary>
    void OnSearch(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args) => Rebuild();

    void OnBack(object sender, RoutedEventArgs e)
    {
        _open = null;
        Rebuild();
    }

    async void OnItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not LocationRow row) return;

        // Opening clears the search so the country shows all its servers, then scrolls to the
        // first item.
        if (row.Group is { Single: null } group) // группа страны с разными городами — внутрь
        {
            _open = group.Key;
            SearchBox.Text = "";
            Rebuild();
            if (ServerList.Items.Count > 0) ServerList.ScrollIntoView(ServerList.Items[0]);
            return;
        }

        // A group with a single server connects to that server directly, without opening.
        var server = row.Group?.Single ?? row.Item!;
        await Choose(server);
    }

    async Task Choose(ServerItem item)
    {
        // Тот же сервер, что уже подключен, — второй сеанс не нужен
        if (State.SessionChoice?.Id == item.Id &&
            State.Vpn.Status is Core.Connection.VpnStatus.Connected or Core.Connection.VpnStatus.Connecting or Core.Connection.VpnStatus.Reconnecting)
        {
            ShellPage.Current?.Navigate("home");
            return;
        }

        // The selection is stored and the opened country closed before navigating. ConnectAsync
        // runs last, so the home page is already showing while it connects.
        State.Select(item);
        _open = null;
        ShellPage.Current?.Navigate("home"); // выбор и подключение видны на главной
        await State.ConnectAsync(item);
    }

    /// <summary>
    /// Pings are started without awaiting, and results come back through the ping events.
    /// </summary>
    void OnRefresh(object sender, RoutedEventArgs e) => _ = State.PingAllAsync();
    async void OnReload(object sender, RoutedEventArgs e) => await State.RefreshAsync();

    async void OnRenew(object sender, RoutedEventArgs e) => await Purchase.ShowAsync(XamlRoot);

    /// <summary>
    /// A built section kept between rebuilds, pairing a raw title and hint with its ordered rows.
    /// </summary>
    sealed record FullGroup(string Title, string Hint, List<LocationRow> Rows);
}
