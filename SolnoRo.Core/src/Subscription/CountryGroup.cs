namespace SolnoRo.Core.Subscription;

/// <summary>
/// One country row in the locations list, holding that country's servers.
/// </summary>
public sealed class CountryGroup
{
    public required string Key { get; init; }
    public required string Code { get; init; }
    public required IReadOnlyList<ServerItem> Items { get; init; }

    /// <summary>The server names under the country, deduplicated, order preserved.</summary>
    public IReadOnlyList<string> Cities =>
        Items.Select(i => i.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    public ServerItem? Single => Items.Count == 1 ? Items[0] : null;

    /// <summary>The distinct LTE method numbers inside the country, ascending.</summary>
    public IReadOnlyList<int> Methods =>
        Items.Select(i => i.LteMethod).OfType<int>().Distinct().OrderBy(m => m).ToList();

    public bool Contains(string itemId) => Items.Any(i => i.Id == itemId);
}

/// <summary>
/// Grouping by country and the search over it, pure — testable without a runtime.
/// </summary>
public static class LocationGrouping
{
    /// <summary>Country groups in catalog order, each carrying its members in catalog order.</summary>
    /// <param name="prefix">Prepended to the country code to form each group's key.</param>
    public static IReadOnlyList<CountryGroup> ByCountry(
        IEnumerable<ServerItem> ordered, string prefix = "loc:")
    {
        var order = new List<string>();
        var map = new Dictionary<string, List<ServerItem>>();
        foreach (var item in ordered)
        {
            var code = (item.CountryCode ?? "").ToLowerInvariant();
            if (code.Length == 0) code = "xx";
            if (!map.TryGetValue(code, out var members))
            {
                map[code] = members = new List<ServerItem>();
                order.Add(code);
            }
            members.Add(item);
        }
        return order.Select(c => new CountryGroup
        {
            Key = prefix + c,
            Code = c,
            Items = map[c],
        }).ToList();
    }

    /// <summary>
    /// LTE servers grouped by country, Crimea excluded, each group ordered by method number and then by name.
    /// </summary>
    public static IReadOnlyList<CountryGroup> LteByCountry(
        IEnumerable<ServerItem> lte) =>
        ByCountry(lte.Where(i => i.Kind == ServerKind.Lte && !i.IsCrimea), "lte:")
            .Select(g => new CountryGroup
            {
                Key = g.Key,
                Code = g.Code,
                Items = g.Items.OrderBy(i => i.LteMethod ?? int.MaxValue).ThenBy(i => i.Name).ToList(),
            })
            .ToList();

    /// <summary>The Crimea LTE server, if any.</summary>
    public static ServerItem? Crimea(IEnumerable<ServerItem> items) =>
        items.FirstOrDefault(i => i.Kind == ServerKind.Lte && i.IsCrimea);

    /// <summary>Lowest ping inside a group — the figure on its card.</summary>
    public static int? BestPing(CountryGroup g, IReadOnlyDictionary<string, int?> pings)
    {
        int? best = null;
        foreach (var i in g.Items)
            if (pings.TryGetValue(i.Id, out var ms) && ms is int v && (best is null || v < best)) best = v;
        return best;
    }

    /// <summary>
    /// Searches countries and servers. A country whose code or name matches is returned whole;
    /// otherwise its servers that match are returned one by one. An empty query returns every group.
    /// </summary>
    public static (IReadOnlyList<CountryGroup> Countries, IReadOnlyList<ServerItem> Servers) Search(
        IReadOnlyList<CountryGroup> groups, string query)
    {
        var q = query.Trim();
        if (q.Length == 0) return (groups, Array.Empty<ServerItem>());
        var countries = new List<CountryGroup>();
        var servers = new List<ServerItem>();
        foreach (var g in groups)
        {
            if (CountryNames.Matches(g.Code, q))
            {
                countries.Add(g);
            }
            else
            {
                servers.AddRange(g.Items.Where(i => ItemMatches(i, q)));
            }
        }
        return (countries, servers);
    }

    public static bool ItemMatches(ServerItem i, string q) =>
        i.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
        || i.NameEn.Contains(q, StringComparison.OrdinalIgnoreCase)
        || (i.Kind == ServerKind.Lte && ("LTE".Contains(q, StringComparison.OrdinalIgnoreCase)
            || (i.LteMethod is int m && ($"способ {m}".Contains(q, StringComparison.OrdinalIgnoreCase) || $"method {m}".Contains(q, StringComparison.OrdinalIgnoreCase)))));

    /// <summary>Russian plural case: count of countries for the stats line.</summary>
    public static string PluralKey(int n)
    {
        var m10 = n % 10;
        var m100 = n % 100;
        if (m10 == 1 && m100 != 11) return "one";
        if (m10 is >= 2 and <= 4 && m100 is < 12 or > 14) return "few";
        return "many";
    }
}

public static class CountryNames
{
    /// <summary>
    /// Country name in Russian or English; codes missing from the table fall back to the system's
    /// English region name, then to the upper-cased code.
    /// </summary>
    public static string Name(string code, bool ru)
    {
        if (Names.TryGetValue(code, out var n)) return ru ? n.Ru : n.En;
        try { return new System.Globalization.RegionInfo(code).EnglishName; }
        catch (ArgumentException) { return code.ToUpperInvariant(); }
    }

    /// <summary>Country search, both languages. Code first — "de" must find Germany even though
    /// no Russian string contains it.</summary>
    public static bool Matches(string code, string query) =>
        code.Equals(query, StringComparison.OrdinalIgnoreCase)
        || Name(code, true).Contains(query, StringComparison.OrdinalIgnoreCase)
        || Name(code, false).Contains(query, StringComparison.OrdinalIgnoreCase);

    private static readonly Dictionary<string, (string Ru, string En)> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ae"] = ("ОАЭ", "UAE"), ["am"] = ("Армения", "Armenia"), ["at"] = ("Австрия", "Austria"),
        ["au"] = ("Австралия", "Australia"), ["az"] = ("Азербайджан", "Azerbaijan"), ["be"] = ("Бельгия", "Belgium"),
        ["bg"] = ("Болгария", "Bulgaria"), ["br"] = ("Бразилия", "Brazil"), ["by"] = ("Беларусь", "Belarus"),
        ["ca"] = ("Канада", "Canada"), ["ch"] = ("Швейцария", "Switzerland"), ["cn"] = ("Китай", "China"),
        ["cy"] = ("Кипр", "Cyprus"), ["cz"] = ("Чехия", "Czechia"), ["de"] = ("Германия", "Germany"),
        ["dk"] = ("Дания", "Denmark"), ["ee"] = ("Эстония", "Estonia"), ["es"] = ("Испания", "Spain"),
        ["fi"] = ("Финляндия", "Finland"), ["fr"] = ("Франция", "France"), ["gb"] = ("Великобритания", "United Kingdom"),
        ["ge"] = ("Грузия", "Georgia"), ["gr"] = ("Греция", "Greece"), ["hk"] = ("Гонконг", "Hong Kong"),
        ["hu"] = ("Венгрия", "Hungary"), ["id"] = ("Индонезия", "Indonesia"), ["ie"] = ("Ирландия", "Ireland"),
        ["il"] = ("Израиль", "Israel"), ["in"] = ("Индия", "India"), ["is"] = ("Исландия", "Iceland"),
        ["it"] = ("Италия", "Italy"), ["jp"] = ("Япония", "Japan"), ["kg"] = ("Киргизия", "Kyrgyzstan"),
        ["kr"] = ("Южная Корея", "South Korea"), ["kz"] = ("Казахстан", "Kazakhstan"), ["lt"] = ("Литва", "Lithuania"),
        ["lu"] = ("Люксембург", "Luxembourg"), ["lv"] = ("Латвия", "Latvia"), ["md"] = ("Молдова", "Moldova"),
        ["mx"] = ("Мексика", "Mexico"), ["my"] = ("Малайзия", "Malaysia"), ["nl"] = ("Нидерланды", "Netherlands"),
        ["no"] = ("Норвегия", "Norway"), ["nz"] = ("Новая Зеландия", "New Zealand"), ["pl"] = ("Польша", "Poland"),
        ["pt"] = ("Португалия", "Portugal"), ["ro"] = ("Румыния", "Romania"), ["rs"] = ("Сербия", "Serbia"),
        ["ru"] = ("Россия", "Russia"), ["se"] = ("Швеция", "Sweden"), ["sg"] = ("Сингапур", "Singapore"),
        ["sk"] = ("Словакия", "Slovakia"), ["th"] = ("Таиланд", "Thailand"), ["tr"] = ("Турция", "Türkiye"),
        ["tw"] = ("Тайвань", "Taiwan"), ["ua"] = ("Украина", "Ukraine"), ["us"] = ("США", "USA"),
        ["uz"] = ("Узбекистан", "Uzbekistan"), ["vn"] = ("Вьетнам", "Vietnam"), ["za"] = ("ЮАР", "South Africa"),
    };
}
