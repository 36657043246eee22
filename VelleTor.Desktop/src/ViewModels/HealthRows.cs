using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelleTor.Backup;
using VelleTor.Backup.Targets;
using VelleTor.Desktop.Services;
using VelleTor.Modules.Analysis;
using VelleTor.Modules.Backup;

namespace VelleTor.Desktop.ViewModels;

/// <summary>
/// Bir analiz bulgusunun satırı. Müşterinin ne yapacağı <see cref="Advice"/> 'ta durur.
/// </summary>
public sealed record FindingRow(
    string Code,
    FindingPriority Priority,
    string PriorityText,
    StatusKind Kind,
    string Category,
    string Database,
    string Text,
    string Advice)
{
    /// <summary>Bulgu denetlenmemişse doğrudur.</summary>
    public bool IsNotChecked => Priority == FindingPriority.NotChecked;

    /// <summary>Denetlenmemiş bulgular soluk gösterilir.</summary>
    public double Opacity => !IsNotChecked ? 1d : 0.55;
}

/// <summary>Sağlık noktasındaki bir veritabanı satırı.</summary>
public sealed record HealthDatabaseRow(
    string Name,
    string State,
    string Recovery,
    string Size,
    string LastFull,
    string LastIntegrity);

/// <summary>Sağlık noktasındaki bir volüm satırı.</summary>
public sealed record HealthDiskRow(
    string Mount,
    string Total,
    string Free,
    string FreePercent,
    StatusKind Kind);

/// <summary>
/// Trend sırasının bir sütunu.
/// </summary>
public sealed record TrendBar(DateTimeOffset ScannedUtc, int Score, StatusKind Kind, double Height)
{
    /// <summary>Çubuğun içindeki puan; ekran kültürüyle yazılır.</summary>
    public string ScoreText => Score.ToString(Ui.Culture);

    /// <summary>Tarama tarihi <c>09.05</c> biçiminde, yerel saatle.</summary>
    public string DateText => ScannedUtc.ToLocalTime().ToString("dd.MM", CultureInfo.InvariantCulture);

    /// <summary>Fare üzerine gelince gösterilen ipucu.</summary>
    public string ToolTip => Ui.Format("Health_TrendTip", Formats.LocalTime(ScannedUtc), Score);
}
