using TorreNex.Application.Abstractions;
using TorreNex.Application.Catalog;
using TorreNex.Application.Common;
using TorreNex.Application.Customers;
using TorreNex.Application.Errors;
using TorreNex.Domain.Catalog;
using TorreNex.Domain.Customers;

namespace TorreNex.Desktop.ViewModels.SystemSettings;

/// <summary>
/// The kinds of deleted items the recycle bin can hold.
/// </summary>
public enum RecycleBinItemType { Product, Customer }
