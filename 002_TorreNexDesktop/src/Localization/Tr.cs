/*
 * Static lookup of localized strings through an ILanguageService given once to Initialize. Before
 * that call, or when the service returns null, the key itself is returned, so the key text is what
 * appears on screen. Without a service, CurrentLanguage falls back to English.
 */
using TorreNex.Application.Localization;

namespace TorreNex.Desktop.Localization;

/// <summary>Static bridge for XAML and view models. It is initialized once by DI at app startup.</summary>
public static class Tr
{
    private static ILanguageService? _service;

    public static void Initialize(ILanguageService service) => _service = service;
    public static string Get(string key) => _service?.Get(key) ?? key;
    public static string Get(string key, params object[] args)
    {
        var pattern = _service?.Get(key) ?? key;
        // For example, the pattern "{0} items" with 3 gives "3 items". If formatting throws, for
        // instance because the pattern has more placeholders than args, the unformatted pattern is
        // returned instead.
        try { return string.Format(pattern, args); }
        catch { return pattern; }
    }
    public static AppLanguage CurrentLanguage => _service?.CurrentLanguage ?? AppLanguage.English;
    public static bool IsBangla => CurrentLanguage == AppLanguage.Bangla;

    /// <summary>
    /// These properties look up their text on each read, so they follow the current language rather
    /// than caching one.
    /// </summary>
    public static string PrintPreviewWindowTitle => Get("Print Preview");
    public static string A4InvoicePreview => Get("A4 Invoice Preview");
    public static string GeneratedPdf => Get("Generated PDF");
    public static string CloseLabel => Get("Close");
    public static string OpenPdf => Get("Open PDF");
    public static string PrintLabel => Get("Print");
    public static string ExpiredLabel => Get("Expired");
    public static string NotSetLabel => Get("Not set");
}
