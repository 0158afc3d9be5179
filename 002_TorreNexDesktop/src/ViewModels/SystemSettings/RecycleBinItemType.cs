/*
 * Tells apart the two kinds of record the recycle bin deals with: products and customers.
 */
using TorreNex.Application.Abstractions;
using TorreNex.Application.Customers;

namespace TorreNex.Desktop.ViewModels.SystemSettings;

public enum RecycleBinItemType { Product, Customer }
