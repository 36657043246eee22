using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelleTor.Core.Localization;
using VelleTor.Core.Security;
using VelleTor.Desktop.Services;
using VelleTor.Backup.Packaging;
using VelleTor.Modules.Backup;
using VelleTor.Modules.Analysis;
using System.Text.Json;

namespace VelleTor.Desktop.ViewModels;

/// <summary>One entry of the navigation: a title, a glyph, and the page it shows.</summary>
public sealed record NavItem(string Title, string Glyph, ViewModelBase Page);
