using System;
using TorreNex.Application.Abstractions;
using TorreNex.Application.Catalog;
using TorreNex.Application.Common;
using TorreNex.Application.Errors;
using TorreNex.Application.Inventory;
using TorreNex.Application.Navigation;
using TorreNex.Application.Outlets;
using TorreNex.Domain.Catalog;
using TorreNex.Domain.Configuration;
using TorreNex.Domain.Inventory;
using TorreNex.Domain.Outlets;

namespace TorreNex.Desktop.ViewModels.Inventory;

/// <summary>
/// Value kinds for dynamic properties: text, number or boolean.
/// </summary>
public enum DynamicPropertyType { Text, Number, Boolean }
