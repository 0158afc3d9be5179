namespace TorreNex.Desktop.ViewModels.Inventory;

/// <summary>
/// Read-only projection row for the Serial + Warranty searcher.
/// </summary>
public sealed record SerialWarrantyRowViewModel(
    Guid Id,
    string Sku,
    string ProductName,
    string SerialNumber,
    string BatchNo,
    string CustomerName,
    string SaleDate,
    string WarrantyStart,
    string WarrantyEnd,
    string WarrantyDuration,
    string Status);
