using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolnoRo.Core.Connection;
using SolnoRo.Core.Platform;
using SolnoRo.Core.Xray;

namespace SolnoRo.WinUI.Platform;

/// <summary>Настройки приложения: JSON в <see cref="Dir"/>; токен хранится защищённым.</summary>
public sealed class AppSettings
{
    public static string Dir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolnoRo");

    private static string FilePath => Path.Combine(Dir, "settings.json");

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private IDataProtector _protector = new PlainDataProtector();

    /// <summary>Токен сессии; на диске — только <see cref="ProtectedToken"/>.</summary>
    [JsonIgnore] public string? Token { get; set; }
    public string? ProtectedToken { get; set; }

    public string? SubscriptionUrl { get; set; }
    public string? LastServerId { get; set; }
    public bool IsCrimea { get; set; }
    public ProxyMode Mode { get; set; } = ProxyMode.SystemProxy;
    public ProtocolPreference Protocol { get; set; } = ProtocolPreference.Auto;
    /// <summary>null — пользователь ещё не выбирал маршрутизацию.</summary>
    public RoutingMode? Routing { get; set; }
    public string? DirectRegionCode { get; set; }
    public bool RoutingAsked { get; set; }
    /// <summary>"ru", "en" или null — язык системы.</summary>
    public string? Language { get; set; }
    public bool StartMinimized { get; set; }
    public bool AutoConnect { get; set; }
    public bool CloseToTray { get; set; } = true;

    /// <summary>Идентификатор устройства, когда у системы нет своего.</summary>
    public string? DeviceId { get; set; }
    /// <summary>Прокси пользователя, бывший до нашего: его возвращает <see cref="WinInetProxy.Restore"/>.</summary>
    public SavedProxy? PreviousProxy { get; set; }

    public static AppSettings Load(IDataProtector protector)
    {
        AppSettings s;
        try { s = File.Exists(FilePath) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new() : new(); }
        catch (Exception ex) when (ex is JsonException or IOException) { s = new(); }
        s._protector = protector;
        try
        {
            if (s.ProtectedToken is { } t)
                s.Token = Encoding.UTF8.GetString(protector.Unprotect(Convert.FromBase64String(t)));
        }
        catch { s.Token = null; } // другой пользователь или машина: войти заново
        return s;
    }

    public void Save()
    {
        ProtectedToken = string.IsNullOrEmpty(Token) ? null : Convert.ToBase64String(_protector.Protect(Encoding.UTF8.GetBytes(Token)));
        Directory.CreateDirectory(Dir);
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, FilePath, overwrite: true);
    }
}

public sealed record SavedProxy(bool Enabled, string? Server, string? Override);
