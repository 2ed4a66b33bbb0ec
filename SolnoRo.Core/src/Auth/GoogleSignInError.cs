namespace SolnoRo.Core.Auth;

/// <summary>Причина, по которой вход через Google не состоялся.</summary>
public enum GoogleSignInError
{
    /// <summary>Ошибки нет.</summary>
    None,

    /// <summary>Вход отменён пользователем.</summary>
    Cancelled,

    /// <summary>Истекло время ожидания.</summary>
    TimedOut,

    /// <summary>В доступе отказано.</summary>
    Denied,

    /// <summary>Не удалось открыть браузер.</summary>
    BrowserFailed,

    /// <summary>Не удалось обменять полученный код.</summary>
    ExchangeFailed,
}
