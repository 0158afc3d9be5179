/*
 * Exports and imports products and customers as CSV, each operation given a file path.
 */
namespace TorreNex.Application.Abstractions;

public interface ICsvDataService
{
    Task ExportProductsAsync(string filePath);
    Task ImportProductsAsync(string filePath);
    Task ExportCustomersAsync(string filePath);
    Task ImportCustomersAsync(string filePath);
}
