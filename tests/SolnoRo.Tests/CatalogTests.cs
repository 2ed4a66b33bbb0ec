using OrrisServer;
using SolnoRo.Core.Subscription;

namespace SolnoRo.Tests;

public class CatalogTests
{
    [Fact]
    public void Parse_builds_rows_by_kind_and_merges_variants_per_country()
    {
        var catalog = ServerCatalog.Parse(Subs.Json(
            new ServerDef("Auto", "198.51.100.1", 443, Balancer: true),
            new ServerDef($"{Subs.De} Германия · Vision", "198.51.100.2", 443),
            new ServerDef($"{Subs.De} Германия · gRPC", "198.51.100.3", 443, "grpc"),
            new ServerDef($"{Subs.Fi} Финляндия · XHTTP", "198.51.100.4", 443, "xhttp"),
            new ServerDef($"{Subs.Ru} Россия (RU-сервисы, Госуслуги)", "198.51.100.5", 443),
            new ServerDef($"{Subs.Ru} [LTE] Москва (обход) 1 способ", "198.51.100.6", 443),
            new ServerDef($"{Subs.Nl} Нидерланды · dead", "0.0.0.0", 443)));

        Assert.Equal(["auto", "loc:de|Германия", "loc:fi|Финляндия", "spec:ru|Россия (RU-сервисы, Госуслуги)", $"lte:{Subs.Ru} [LTE] Москва (обход) 1 способ"],
            catalog.Items.Select(i => i.Id));
        Assert.Equal([ServerKind.Auto, ServerKind.Location, ServerKind.Location, ServerKind.Special, ServerKind.Lte],
            catalog.Items.Select(i => i.Kind));
        var de = catalog.Find("loc:de|Германия")!;
        Assert.Equal([VpnProtocol.Vision, VpnProtocol.Grpc], de.Variants.Select(v => v.Protocol));
        Assert.Equal("Vision", de.ProtocolLabels);
        Assert.Equal("Germany", de.NameEn);
        Assert.Equal(1, catalog.Items[^1].LteMethod);
        Assert.Empty(catalog.Notices);
    }

    [Fact]
    public void Parse_of_only_dead_entries_gives_their_remarks_as_notices()
    {
        var catalog = ServerCatalog.Parse(Subs.Json(
            new ServerDef("Подписка истекла", "0.0.0.0", 1),
            new ServerDef("Продлите в приложении", "0.0.0.0", 1)));

        Assert.True(catalog.IsEmpty);
        Assert.Equal(["Подписка истекла", "Продлите в приложении"], catalog.Notices);
    }

    [Fact]
    public void Parse_rejects_what_is_not_an_xray_json_array()
    {
        Assert.Throws<FormatException>(() => ServerCatalog.Parse("vless://abc@host:443#remark"));
        Assert.Throws<FormatException>(() => ServerCatalog.Parse("{}"));
    }

    [Fact]
    public void Auto_lte_balancer_becomes_the_AutoLte_row()
    {
        var catalog = ServerCatalog.Parse(Subs.Json(
            new ServerDef("Auto", "198.51.100.1", 443, Balancer: true),
            new ServerDef("Auto LTE", "198.51.100.7", 443, Balancer: true)));

        Assert.Equal(ServerKind.AutoLte, catalog.Find("auto-lte")!.Kind);
        Assert.Equal(VpnProtocol.Auto, catalog.Find("auto-lte")!.Variants[0].Protocol);
        Assert.Single(catalog.OfKind(ServerKind.Auto));
    }

    [Fact]
    public void Grouping_by_country_and_search()
    {
        var catalog = ServerCatalog.Parse(Subs.Json(
            new ServerDef($"{Subs.De} Франкфурт · Vision", "198.51.100.2", 443),
            new ServerDef($"{Subs.Fi} Хельсинки · Vision", "198.51.100.3", 443),
            new ServerDef($"{Subs.De} Нюрнберг · Vision", "198.51.100.4", 443),
            new ServerDef($"{Subs.Ru} [LTE] Москва (обход) 3 способ", "198.51.100.6", 443),
            new ServerDef($"{Subs.Ru} [LTE] Казань (обход) 1 способ", "198.51.100.8", 443)));

        var groups = LocationGrouping.ByCountry(catalog.OfKind(ServerKind.Location));
        Assert.Equal(["loc:de", "loc:fi"], groups.Select(g => g.Key));
        Assert.Equal(["Франкфурт", "Нюрнберг"], groups[0].Cities);

        var byCountry = LocationGrouping.Search(groups, "germany");
        Assert.Equal(["de"], byCountry.Countries.Select(g => g.Code));
        Assert.Empty(byCountry.Servers);
        var byCity = LocationGrouping.Search(groups, "helsinki");
        Assert.Empty(byCity.Countries);
        Assert.Equal(["Хельсинки"], byCity.Servers.Select(i => i.Name));
        Assert.Equal(groups, LocationGrouping.Search(groups, "  ").Countries);

        var lte = LocationGrouping.LteByCountry(catalog.Items);
        Assert.Equal([1, 3], lte.Single().Items.Select(i => i.LteMethod));
        Assert.True(LocationGrouping.ItemMatches(lte.Single().Items[1], "способ 3"));
    }
}
