/*
 * Immutable record carrying a search result's kind, display text, target key and optional
 * parameter.
 */
namespace TorreNex.Desktop.ViewModels.Search;

public sealed record QuickSearchResultViewModel(string Kind, string Title, string Subtitle, string TargetKey, object? Parameter);
