/*
 * Immutable record of four strings; record equality compares all four values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SolvaDor.Host.Core;

namespace SolvaDor.Host.App.ViewModels;

public sealed record CheckItem(string Name, string Detail, string Kind, string Tag);
