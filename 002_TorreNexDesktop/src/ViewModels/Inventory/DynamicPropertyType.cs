/*
 * Lists the kinds of value a dynamic inventory property can hold: text, number or true/false.
 */
using System;
using TorreNex.Application.Abstractions;
using TorreNex.Application.Inventory;
using TorreNex.Domain.Configuration;
using TorreNex.Domain.Inventory;

namespace TorreNex.Desktop.ViewModels.Inventory;

public enum DynamicPropertyType { Text, Number, Boolean }
