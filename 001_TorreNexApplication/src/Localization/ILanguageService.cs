/*
 * Switches the interface between English and Bangla, signalling LanguageChanged, and translates
 * keys; it also formats numbers and currency and normalizes or parses digit strings, with nullable
 * parse results.
 */
namespace TorreNex.Application.Localization;

public enum AppLanguage
{
    English,
    Bangla,
}

public interface ILanguageService
{
    event EventHandler? LanguageChanged;

    AppLanguage CurrentLanguage { get; }

    string Translate(string key);
    string Get(string key);
    void SetLanguage(AppLanguage language);
    void ToggleLanguage();
    IReadOnlyDictionary<string, string> GetDictionary();

    string FormatNumber(decimal value, int decimalPlaces = 0);
    string FormatCurrency(decimal value);
    string NormalizeDigits(string input);
    decimal? ParseDecimal(string value);
    long? ParseLong(string value);
}
