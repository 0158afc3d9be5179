/*
 * Immutable record describing one recycle-bin entry: its enum type, a type label, identifier, name
 * and details text.
 */
using TorreNex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;

namespace TorreNex.Desktop.ViewModels.SystemSettings;

public sealed record RecycleBinItemViewModel(RecycleBinItemType Type, string ItemType, Guid Id, string Name, string Details);
