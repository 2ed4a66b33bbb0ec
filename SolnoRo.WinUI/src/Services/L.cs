/*
 * Supplies the interface strings of the WinUI app in Russian or English, chosen by one static
 * flag. Init sets that flag from a saved setting or, failing that, from the system UI language.
 * Until Init runs, the flag keeps its default of true, so any string read earlier comes out in
 * Russian. Each property or method passes both texts to T, which reads the flag on every call, so
 * nothing is cached and a later change of the flag shows up on the next read. Plural supplies
 * Russian noun endings for counted strings, and FormatBytes renders sizes in binary steps.
 */
using SolnoRo.Core.Subscription;
using SolnoRo.Core.Connection;

namespace SolnoRo.WinUI.Services;

/// <summary>Строки интерфейса. Язык выбирается в настройках; по умолчанию — язык системы.</summary>
public static class L
{
    /// <summary>true — русский.</summary>
    public static bool Ru { get; private set; } = true;

    /// <summary>
    /// Call this before the first string is read. Only the exact values "ru" and "en" count as an
    /// explicit choice. Any other value, including null, empty or a word such as "system", falls
    /// through to detection from the current UI culture.
    /// </summary>
    public static void Init(string setting)
    {
        // An explicit choice sets the flag directly and returns, so the system language is never
        // consulted. For example, "en" gives false even on a Russian Windows.
        if (setting is "ru" or "en") { Ru = setting == "ru"; return; }
        // Из СНГ — по-русски, остальным — по-английски.
        string code = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Matches the two-letter ISO code of the UI culture against a fixed list of eleven codes.
        // For example, "uk-UA" yields "uk" and gives Russian, while "en-US" yields "en" and gives
        // English. The invariant culture yields "iv", which is not in the list, so it gives
        // English.
        Ru = code is "ru" or "uk" or "uz" or "be" or "kk" or "ky" or "ka" or "hy" or "az" or "tg" or "tk";
    }

    /// <summary>
    /// Both arguments are already built, including any interpolation, before the flag picks one.
    /// Because the flag is read here on every call, each string property reflects the language at
    /// the moment it is read.
    /// </summary>
    private static string T(string ru, string en) => Ru ? ru : en;

    /// <summary>
    /// Labels for the navigation pages.
    /// </summary>
    public static string NavHome => T("Главная", "Home");
    public static string NavLocations => T("Локации", "Locations");
    public static string NavSupport => T("Поддержка", "Support");
    public static string NavAccount => T("Аккаунт", "Account");
    public static string NavSettings => T("Настройки", "Settings");

    /// <summary>
    /// One text for each connection state shown on the home screen.
    /// </summary>
    public static string StatusDisconnected => T("Не подключено", "Not connected");
    public static string StatusConnecting => T("Подключение…", "Connecting…");
    public static string StatusConnected => T("Подключено", "Connected");
    public static string StatusReconnecting => T("Переподключение…", "Reconnecting…");
    public static string StatusDisconnecting => T("Отключение…", "Disconnecting…");
    public static string StatusFailed => T("Не удалось подключиться", "Connection failed");

    /// <summary>
    /// Texts for the main buttons and hints on the home screen.
    /// </summary>
    public static string Connect => T("Подключить", "Connect");
    public static string Disconnect => T("Отключить", "Disconnect");
    public static string Cancel => T("Отмена", "Cancel");
    public static string Retry => T("Повторить", "Try again");
    public static string ChooseLocation => T("Выбрать локацию", "Choose location");
    public static string ProtectedHint => T("Трафик защищён", "Your traffic is protected");
    public static string TapToConnect => T("Нажмите, чтобы подключиться", "Click to connect");
    /// <summary>
    /// The protocol name is inserted unchanged in both languages, so only the preposition is
    /// translated.
    /// </summary>
    public static string ViaProtocol(string p) => T($"через {p}", $"via {p}");

    /// <summary>TUN не заработал — подключились через системный прокси.</summary>
    public static string TunFallbackHint => T(
        "TUN не заработал на этом ПК — включён системный прокси",
        "TUN didn't work on this PC — using system proxy");

    /// <summary>
    /// Headings for the groups in the location list.
    /// </summary>
    public static string SectionAuto => T("Автовыбор", "Automatic");
    public static string SectionLocations => T("Локации", "Locations");
    public static string SectionLte => T("Мобильный интернет", "Mobile internet");
    public static string SectionLteHint => T(
        "Для мобильного интернета с белыми списками: подключите ноутбук к раздаче с телефона.",
        "For mobile networks with whitelists, e.g. a phone hotspot.");
    public static string SectionSpecial => T("Особые", "Special");
    public static string SectionCountries => T("Страны", "Countries");

    /// <summary>
    /// The language choice is handed to CountryNames as a flag, so country names follow the same
    /// switch as every other string.
    /// </summary>
    public static string CountryName(string code) => CountryNames.Name(code, Ru);
    /// <summary>
    /// Russian picks the noun form through Plural, while English only checks for exactly 1. For
    /// example, n = 21 gives "21 город" in Russian but "21 cities" in English. n = 0 gives "0
    /// городов" and "0 cities".
    /// </summary>
    public static string Cities(int n) => Ru
        ? $"{n} {Plural(n, "город", "города", "городов")}"
        : $"{n} cit{(n == 1 ? "y" : "ies")}";

    /// <summary>
    /// The number is inserted as given, so numbering starts wherever the caller starts it.
    /// </summary>
    public static string Method(int n) => T($"Способ {n}", $"Method {n}");
    public static string MethodHint => T(
        "Способ — путь обхода ограничений мобильной связи. У разных операторов работают разные способы: если этот не подключается, попробуйте другой или «Авто для мобильного интернета».",
        "A method is a way around mobile network restrictions. Different carriers allow different methods: if one doesn't connect, try another or Auto for mobile internet.");

    /// <summary>
    /// Name and hint for the separate Crimea entry.
    /// </summary>
    public static string CrimeaName => T("Крым", "Crimea");
    public static string CrimeaHint => T("Отдельный вход для операторов Крыма", "A separate entry for Crimean carriers");

    /// <summary>
    /// Texts for the automatic choice, search and ping controls in the location list.
    /// </summary>
    public static string AllCountries => T("Все страны", "All countries");
    public static string AutoName => T("Самый быстрый", "Fastest server");
    public static string AutoHint => T("Сервер выбирается автоматически", "Picked automatically");
    public static string AutoLteName => T("Авто для мобильного интернета", "Auto for mobile internet");
    public static string Search => T("Поиск", "Search");
    public static string RefreshPing => T("Обновить пинг", "Refresh ping");
    public static string Ms => T("мс", "ms");
    public static string Timeout => T("нет ответа", "timeout");
    public static string NoServers => T("Список серверов пуст", "No servers yet");
    public static string Refresh => T("Обновить", "Refresh");

    /// <summary>
    /// Russian goes through Plural, so d = 1 gives "1 день", d = 3 gives "3 дня" and d = 11 gives
    /// "11 дней". English adds "s" for anything but 1, so d = 0 gives "0 days".
    /// </summary>
    public static string DaysLeft(int d) => Ru
        ? $"Подписка: осталось {d} {Plural(d, "день", "дня", "дней")}"
        : $"Subscription: {d} day{(d == 1 ? "" : "s")} left";
    public static string SubscriptionExpired => T("Подписка закончилась", "Subscription expired");
    public static string RenewSubscription => T("Продлить подписку", "Renew subscription");
    public static string SubscriptionExpiredHint => T(
        "Выберите тариф и оплатите — серверы появятся сразу после оплаты.",
        "Choose a plan and pay — servers appear right after payment.");
    public static string Renew => T("Продлить", "Renew");

    /// <summary>
    /// Error messages shown after a failed connection, each pointing to a different remedy.
    /// </summary>
    public static string ShowLog => T("Журнал", "Log");
    public static string Offline => T("Нет связи с сервером Orris — используем сохранённый список серверов", "Can't reach Orris servers — using the saved server list");
    /// <summary>
    /// This message and the next both send the user to the System proxy option as an alternative to
    /// TUN.
    /// </summary>
    public static string ErrTunUnavailable => T("Режим TUN недоступен: служба SolnoRo не запущена. Переустановите приложение или выберите «Системный прокси» в настройках.",
        "TUN mode needs the SolnoRo service. Reinstall the app or switch to System proxy in Settings.");
    public static string ErrTunFailed => T("Не удалось включить режим TUN. Попробуйте ещё раз или выберите «Системный прокси» в настройках — подробности в журнале.",
        "Couldn't start TUN mode. Try again or switch to System proxy in Settings — see the log for details.");
    public static string ErrNoTraffic => T("Сервер не отвечает. Попробуйте другую локацию или другой протокол в настройках.",
        "The server doesn't respond. Try another location or protocol.");
    public static string ErrCoreMissing => T("Не найдены файлы ядра. Переустановите приложение.",
        "Core files are missing. Please reinstall.");
    public static string ErrGeneric => T("Не удалось подключиться", "Couldn't connect");

    // ─── Вход ───
    public static string LoginTitle => T("Вход в SolnoRo", "Sign in to SolnoRo");
    /// <summary>
    /// Texts for the sign-in screen, covering the browser, Telegram, Google and email flows.
    /// </summary>
    public static string LoginSubtitle => T("Быстрый и стабильный VPN", "Fast and reliable VPN");
    public static string LoginBrowser => T("Войти через браузер", "Sign in with browser");
    public static string LoginBrowserHint => T("Apple, passkey и другие способы сайта", "Apple, passkey and other website options");
    public static string LoginTelegram => T("Войти через Telegram", "Sign in with Telegram");
    public static string LoginGoogle => T("Войти через Google", "Sign in with Google");
    public static string GoogleWaiting => T("Продолжите вход в Google в открывшемся браузере", "Continue signing in with Google in your browser");
    public static string GoogleDenied => T("Вход через Google отменён", "Google sign-in was cancelled");
    public static string GoogleFailed => T("Не удалось войти через Google. Попробуйте ещё раз.", "Couldn't sign in with Google. Please try again.");
    public static string BrowserOpenFailed => T("Не удалось открыть браузер", "Couldn't open the browser");
    public static string LoginOr => T("или по почте", "or with email");
    /// <summary>
    /// Returned as a literal without going through T, so it is the same in both languages.
    /// </summary>
    public static string Email => "Email";
    public static string Password => T("Пароль", "Password");
    public static string SignIn => T("Войти", "Sign in");
    public static string SignUp => T("Создать аккаунт", "Create account");
    public static string HaveAccount => T("Уже есть аккаунт? Войти", "Have an account? Sign in");
    public static string NoAccount => T("Нет аккаунта? Создать", "No account? Create one");
    public static string ForgotPassword => T("Забыли пароль?", "Forgot password?");
    public static string ResetPassword => T("Сбросить пароль", "Reset password");
    public static string NewPassword => T("Новый пароль", "New password");
    public static string Code => T("Код из письма", "Code from email");
    public static string Confirm => T("Подтвердить", "Confirm");
    public static string ResendCode => T("Отправить код ещё раз", "Resend code");
    public static string Back => T("Назад", "Back");
    /// <summary>
    /// The address is inserted verbatim into either language.
    /// </summary>
    public static string CodeSent(string email) => T($"Мы отправили код на {email}", $"We sent a code to {email}");
    public static string BrowserWaiting => T("Подтвердите вход в открывшемся браузере", "Confirm sign-in in your browser");
    public static string BrowserCode => T("Код устройства", "Device code");
    public static string OpenAgain => T("Открыть ещё раз", "Open again");
    public static string TelegramWaiting => T("Нажмите «Start» в боте Telegram", "Press Start in the Telegram bot");
    public static string LoginExpired => T("Время входа истекло. Попробуйте ещё раз.", "Sign-in timed out. Please try again.");
    public static string FillEmailPassword => T("Введите почту и пароль", "Enter email and password");
    /// <summary>
    /// This is only the message text; no length check happens here.
    /// </summary>
    public static string PasswordTooShort => T("Пароль — минимум 8 символов", "Password must be at least 8 characters");
    public static string PasswordResetDone => T("Пароль изменён. Войдите с новым паролем.", "Password changed. Sign in with the new one.");

    // ─── Аккаунт ───
    public static string Privacy => T("Конфиденциальность", "Privacy");
    public static string Terms => T("Условия", "Terms");
    public static string Subscription => T("Подписка", "Subscription");
    public static string Active => T("Активна", "Active");
    public static string Trial => T("Пробный период", "Trial");
    public static string Expired => T("Закончилась", "Expired");
    /// <summary>
    /// The timestamp is converted to local time first, so the shown day can differ from the UTC
    /// date. Month names and digits come from the thread's current culture when the string is
    /// interpolated, not from the language flag.
    /// </summary>
    public static string Until(DateTimeOffset d) => T($"до {d.ToLocalTime():d MMMM yyyy}", $"until {d.ToLocalTime():MMMM d, yyyy}");
    public static string Traffic => T("Трафик", "Traffic");
    public static string Unlimited => T("без ограничений", "unlimited");
    public static string ChoosePlan => T("Выберите тариф", "Choose a plan");
    public static string Pay => T("Перейти к оплате", "Continue to payment");
    public static string NoPlans => T("Тарифы не загрузились — оплатить можно на сайте", "Couldn't load plans — you can pay on the website");
    public static string OpenSite => T("Открыть сайт", "Open website");
    public static string YourPrice => T("Ваша цена", "Your price");
    /// <summary>
    /// The amount is inserted as a ready-made string, so its currency and format come from the
    /// caller.
    /// </summary>
    public static string AmountDue(string amount) => T(
        $"Итог к оплате: {amount}. Нажмите «Перейти к оплате» ещё раз.",
        $"Total to pay: {amount}. Press “Continue to payment” again.");
    public static string Promo => T("Промокод", "Promo code");
    public static string Apply => T("Применить", "Apply");
    /// <summary>
    /// Only the Russian text varies the noun. For example, 7 gives "7 дней", while English always
    /// prints "days".
    /// </summary>
    public static string PromoOk(int days) => Ru
        ? $"Начислено {days} {Plural(days, "день", "дня", "дней")}"
        : $"{days} days added";
    public static string Devices => T("Устройства", "Devices");
    public static string ThisDevice => T("это устройство", "this device");
    public static string Remove => T("Отвязать", "Remove");
    /// <summary>
    /// Both numbers are inserted as given, and neither is checked against the other.
    /// </summary>
    public static string DevicesOf(int n, int limit) => T($"{n} из {limit}", $"{n} of {limit}");
    public static string SignInMethods => T("Способы входа и безопасность", "Sign-in methods & security");
    public static string ManageOnSite => T("Управлять на сайте", "Manage on website");
    public static string Logout => T("Выйти", "Sign out");
    public static string LogoutConfirm => T("Выйти из аккаунта? VPN будет отключён.", "Sign out? VPN will be disconnected.");

    /// <summary>
    /// Texts for the support chat: sending, attachments, replies and quoted message types.
    /// </summary>
    public static string SupportTitle => T("Поддержка", "Support");
    public static string SupportHint => T("Опишите проблему — ответим в течение получаса", "Describe the issue — we usually reply within 30 minutes");
    public static string MessagePlaceholder => T("Сообщение…", "Message…");
    public static string Send => T("Отправить", "Send");
    public static string AttachLog => T("Приложить журнал", "Attach log");
    public static string Attach => T("Прикрепить", "Attach");
    public static string AttachImage => T("Скриншот или фото", "Screenshot or photo");
    /// <summary>
    /// The 15 MB figure here is text only; this class checks no file size.
    /// </summary>
    public static string AttachTooBig => T("Файл больше 15 МБ — выберите поменьше", "The file is over 15 MB, pick a smaller one");
    public static string AttachFailed => T("Не удалось отправить файл, попробуйте ещё раз", "Could not send the file, please try again");
    public static string MessagePlaceholderHint => T("Сообщение… (скриншот можно вставить Ctrl+V)", "Message… (paste a screenshot with Ctrl+V)");
    public static string SaveImage => T("Сохранить", "Save");
    public static string Saved => T("Сохранено в «Загрузки»", "Saved to Downloads");
    public static string SupportTelegram => T("Написать в Telegram", "Message us on Telegram");
    public static string Reply => T("Ответить", "Reply");
    public static string Copy => T("Копировать", "Copy");
    public static string ReplyingTo => T("Ответ:", "Reply to");
    public static string ReplyAuthorYou => T("Вы", "You");
    public static string ReplyAuthorSupport => T("Поддержка", "Support");
    public static string ReplyPhoto => T("[фото]", "[photo]");
    public static string ReplyVideo => T("[видео]", "[video]");
    public static string ReplyAudio => T("[аудио]", "[audio]");
    public static string ReplyFile => T("[файл]", "[file]");
    public static string ReplyDeleted => T("Сообщение удалено", "Message deleted");

    /// <summary>
    /// Names and hints for the two connection modes.
    /// </summary>
    public static string Mode => T("Режим подключения", "Connection mode");
    public static string ModeProxy => T("Системный прокси", "System proxy");
    public static string ModeProxyHint => T("Браузеры и большинство программ. Не требует прав администратора.", "Browsers and most apps. No admin rights needed.");
    public static string ModeTun => T("TUN (весь трафик)", "TUN (all traffic)");
    public static string ModeTunHint => T("Весь трафик системы, включая игры, мессенджеры и UDP.", "All system traffic, including games and UDP.");

    public static string Protocol => T("Протокол", "Protocol");
    /// <summary>
    /// Describes the protocol order for the Auto setting; the order itself is not set here.
    /// </summary>
    public static string ProtocolHint => T(
        "Каким протоколом подключаться к обычным локациям в первую очередь. В «Авто» — Hysteria2, затем gRPC и Vision. Если протокол не пройдёт — приложение попробует другие. Входы для мобильного интернета работают своим способом и от этой настройки не зависят.",
        "Which protocol to try first for regular locations. Auto tries Hysteria2, then gRPC and Vision. If it fails, others are tried. Mobile-internet entries use their own method regardless.");
    /// <summary>
    /// Russian passes the same instrumental form as both the few and the many argument to Plural.
    /// As a result, only n ending in 1, other than 11, gets the singular "сервером".
    /// </summary>
    public static string AutoSpreadText(int n) => Ru
        ? $"Распределяет соединения между {n} {Plural(n, "сервером", "серверами", "серверами")}"
        : $"Balancing across {n} servers";
    /// <summary>
    /// The location text is inserted unchanged after a fixed "fastest" prefix.
    /// </summary>
    public static string FastestVia(string where) => T($"Самый быстрый · {where}", $"Fastest · {where}");
    public static string FastestSearching => T("Ищем самый быстрый сервер…", "Finding the fastest server…");
    public static string FastestPicked => T("Выбран по наименьшей задержке", "Lowest latency right now");
    /// <summary>
    /// The latency is shown as a whole number of milliseconds.
    /// </summary>
    public static string FastestPickedMs(int ms) => T($"Выбран по наименьшей задержке · {ms} мс", $"Lowest latency right now · {ms} ms");
    public static string FastestFallback => T("Локации не ответили — подключено через Auto", "No location answered — connected via Auto");
    public static string FastestNow(string where) => T($"Сейчас: {where}", $"Now: {where}");
    public static string ProtocolAuto => T("Авто (рекомендуется)", "Auto (recommended)");

    /// <summary>
    /// Labels for the startup and window behaviour switches, plus the language picker.
    /// </summary>
    public static string Startup => T("Запуск", "Startup");
    public static string StartWithWindows => T("Запускать вместе с Windows", "Start with Windows");
    public static string StartMinimized => T("Запускать свёрнутым в трей", "Start minimized to tray");
    public static string AutoConnect => T("Подключаться при запуске", "Connect on launch");
    public static string CloseToTray => T("Сворачивать в трей при закрытии окна", "Minimize to tray on close");
    public static string Language => T("Язык", "Language");
    /// <summary>
    /// Tells the user that a new language needs a restart; this class does not itself change the
    /// flag after Init.
    /// </summary>
    public static string LanguageRestart => T("Изменения вступят в силу после перезапуска", "Restart the app to apply");
    public static string LanguageSystem => T("Как в системе", "System default");

    public static string Log => T("Журнал подключения", "Connection log");
    public static string CopyLog => T("Скопировать журнал", "Copy log");
    public static string Copied => T("Скопировано", "Copied");

    /// <summary>
    /// Texts for the About section and the server-list reload.
    /// </summary>
    public static string About => T("О приложении", "About");
    public static string Version => T("Версия", "Version");
    public static string CheckUpdates => T("Проверить обновления", "Check for updates");
    public static string UpToDate => T("У вас последняя версия", "You're up to date");
    public static string ResetCache => T("Обновить список серверов", "Reload server list");
    public static string ApplyOnReconnect => T("Применится при следующем подключении", "Applies on next connection");

    // Обновление.
    public static string UpdateTitle => T("Доступно обновление", "Update available");
    /// <summary>
    /// Texts for the update dialog and its progress steps.
    /// </summary>
    public static string UpdateRequiredTitle => T("Нужно обновить приложение", "Update required");
    public static string UpdateNow => T("Обновить", "Update");
    public static string Later => T("Позже", "Later");
    public static string Downloading => T("Загрузка обновления…", "Downloading update…");
    public static string Installing => T("Устанавливаем — приложение перезапустится", "Installing — the app will restart");
    public static string UpdateVersion(string v) => T($"Вышла версия {v}", $"Version {v} is available");
    /// <summary>Текст баннера над списком — короче и без обращения.</summary>
    public static string UpdateBar(string v) => T($"Вышло обновление {v}", $"Update {v} is available");
    /// <summary>
    /// Generic failure text, used next to the longer manual-install message below.
    /// </summary>
    public static string UpdateFailed => T("Не удалось обновить", "Update failed");
    /// <summary>
    /// The log path is appended after a blank line by plain concatenation, so a null log ends the
    /// message with an empty path.
    /// </summary>
    public static string UpdateFailedManual(string log) => T(
        "Новая версия не установилась — оставили прежнюю, она работает. "
        + "Скачайте установщик и запустите его вручную: настройки и подписка сохранятся.\n\n"
        + "Журнал установки: " + log,
        "The new version was not installed — the previous one is kept and works. "
        + "Download the installer and run it manually: your settings and subscription are kept.\n\n"
        + "Install log: " + log);
    public static string DownloadInstaller => T("Скачать установщик", "Download installer");
    /// <summary>
    /// Shown when administrator permission for the installer is not given.
    /// </summary>
    public static string UpdateUacDenied => T("Для установки нужно разрешение администратора. Попробуйте ещё раз.", "Administrator permission is required. Please try again.");

    // MARK: - Маршрутизация (выбор региона при включении Full VPN)
    public static string ModeSplit => T("Региональные напрямую", "Regional Direct");
    /// <summary>
    /// Texts for choosing between full VPN and regional direct routing.
    /// </summary>
    public static string ModeFull => T("Полный VPN", "Full VPN");
    public static string RoutingPickerTitle => T(
        "Какие сайты открывать напрямую?",
        "Which sites should open directly?");
    public static string RoutingPickerDescription => T(
        "Сайты выбранной страны будут открываться без VPN. Остальной трафик останется защищён VPN.",
        "Sites belonging to the selected country will open without the VPN. All other traffic remains protected by the VPN.");

    public static string RoutingPickerClose => T("Закрыть", "Close");
    public static string RoutingPickerContinue => T("Продолжить", "Continue");
    public static string RoutingFullRow => T("Полный VPN — весь трафик через VPN", "Full VPN — all traffic via VPN");
    public static string Routing => T("Маршрутизация", "Routing");
    public static string RoutingSplitHint => T(
        "Сайты выбранной страны открываются без VPN, остальное — через VPN.",
        "Sites of the selected country open without the VPN, everything else goes through it.");
    public static string RoutingFullHint => T(
        "Весь трафик через VPN, напрямую — только локальная сеть.",
        "All traffic goes through the VPN; only your local network stays direct.");
    /// <summary>
    /// Label and note for the country choice in the routing settings.
    /// </summary>
    public static string RoutingCountry => T("Страна", "Country");
    public static string RoutingLteNote => T(
        "Для входов «Мобильный интернет» и особых выходов маршрутизация всегда своя — переключатель на них не действует.",
        "Mobile internet entries and special exits always use their own routing — this setting doesn't apply to them.");

    /// <summary>
    /// Picks between the region's own Russian and English names, using the same flag as T.
    /// </summary>
    public static string RegionName(Core.Xray.DirectRegion r) => Ru ? r.NameRu : r.NameEn;

    // Текст значка в системном трее и пункты его меню.
    public static string TrayOpen => T("Открыть SolnoRo", "Open SolnoRo");
    /// <summary>
    /// Menu items of the tray icon.
    /// </summary>
    public static string TrayLocations => T("Локации…", "Locations…");
    public static string TraySettings => T("Настройки", "Settings");

    /// <summary>Короткие уведомления о подключении и ответах поддержки.</summary>
    public static string NoticeConnected => T("Подключено", "Connected");
    /// <summary>
    /// Short notification texts for connection changes and support replies.
    /// </summary>
    public static string NoticeRestored => T("Соединение восстановлено", "Connection restored");
    public static string NoticeLost => T("Соединение потеряно", "Connection lost");
    public static string NoticeFailed => T("Не удалось подключиться", "Couldn't connect");
    public static string NoticeSupport => T("Ответ поддержки", "Support replied");
    public static string NoticeSupportHint => T("Откройте SolnoRo → «Поддержка»", "Open SolnoRo → Support");
    public static string NoticeOpenHint => T("Откройте SolnoRo, чтобы выбрать другую локацию", "Open SolnoRo to pick another location");

    /// <summary>
    /// Last item of the tray menu.
    /// </summary>
    public static string TrayExit => T("Выход", "Exit");

    /// <summary>Русское склонение: 1 день, 2 дня, 5 дней.</summary>
    public static string Plural(int n, string one, string few, string many)
    {
        // Both remainders keep the sign of n in C#. Negative counts therefore never match 1 or
        // 2..4 and always get the many form, for example -1.
        int mod10 = n % 10, mod100 = n % 100;
        // Catches 1, 21 and 101. The mod100 test keeps 11 and 111 out, so they go to the many
        // form.
        if (mod10 == 1 && mod100 != 11) return one;
        // Reads as: mod10 in 2..4, and mod100 not in 12..14, because the "or" pattern binds to
        // mod100 before && applies. For example, 22 and 104 give few, while 12 and 113 fall
        // through to many.
        if (mod10 is >= 2 and <= 4 && mod100 is < 12 or > 14) return few;
        return many;
    }

    /// <summary>Размер в байтах — двоичные приставки: 1 ГБ = 1024³ Б.</summary>
    public static string FormatBytes(long bytes)
    {
        // Works in double, so division keeps fractions. Negative sizes skip the loop and print in
        // bytes.
        double d = bytes;
        // The unit array is chosen at call time by the language flag. The English labels say KB
        // and MB even though the steps are 1024.
        string[] units = Ru ? ["Б", "КБ", "МБ", "ГБ", "ТБ"] : ["B", "KB", "MB", "GB", "TB"];
        int i = 0;
        // The index cap stops at TB, so larger sizes stay in TB. For example, 5 × 1024⁵ bytes
        // prints as "5120 TB".
        while (d >= 1024 && i < units.Length - 1) { d /= 1024; i++; }
        // The "0.#" format keeps at most one decimal and drops a trailing zero. The current
        // culture supplies the decimal separator. For example, 1536 gives "1.5 KB", and 1048576
        // gives "1 MB".
        return $"{d:0.#} {units[i]}";
    }
}
