using System;
using System.Collections.Generic;
using System.Linq;

namespace WelbeZo.Core;

/// <summary>
/// Nastavení uživatele. Výchozí hodnoty platí pro nového uživatele; <see cref="Normalize"/>
/// vrací každé pole do rozsahu, který nabízí okno Nastavení.
/// </summary>
public sealed class AppSettings
{
    /// <summary>Rozsahy grafu, které nabízí okno grafu (sekundy).</summary>
    private static readonly int[] GraphRanges = { 60, 600, 3600, 86400 };

    /// <summary>Čtyři barevné předvolby v pořadí, v jakém je ukazuje Nastavení.</summary>
    public static IReadOnlyList<Preset> Presets { get; } = new[]
    {
        new Preset("PresetClassic", "#2ECC40", "#FF4136", "#FFDC00"),
        new Preset("PresetDefault", "#3A96DD", "#F7A600", "#E8E8E8"),
        new Preset("PresetViolet", "#9B6BFF", "#FF6FB5", "#D9C2FF"),
        new Preset("PresetContrast", "#00FFFF", "#FFFF00", "#FFFFFF"),
    };

    private static Preset Default => Presets[1];

    /// <summary>"auto" (podle Windows), "cs" nebo "en".</summary>
    public string Language { get; set; } = "auto";
    /// <summary>Jméno zařízení obrazovky; null = hlavní monitor.</summary>
    public string? Monitor { get; set; }
    public AdapterMode AdapterMode { get; set; } = AdapterMode.Auto;
    public string? AdapterId { get; set; }
    /// <summary>Jméno vybraného adaptéru, aby šel popsat i když zrovna chybí.</summary>
    public string? AdapterName { get; set; }
    public UnitMode Units { get; set; } = UnitMode.Bytes;
    public GraphStyle GraphStyle { get; set; } = GraphStyle.Overlay;
    /// <summary>Sekundy historie na proužku (30–300 po 10).</summary>
    public int GraphWidth { get; set; } = 60;
    /// <summary>Rozsah okna grafu: 60, 600, 3600 nebo 86400 s.</summary>
    public int GraphRangeSeconds { get; set; } = 60;
    public bool GraphOnTop { get; set; }
    public string DownColor { get; set; } = Default.Down;
    public string UpColor { get; set; } = Default.Up;
    public string OverlapColor { get; set; } = Default.Overlap;
    public bool StripBold { get; set; }
    public bool StripVisible { get; set; } = true;
    /// <summary>Den v měsíci, kterým začíná zúčtovací období (1–28).</summary>
    public int BillingDay { get; set; } = 1;
    public bool CheckUpdates { get; set; } = true;

    /// <summary>Math.Clamp v .NET Frameworku není.</summary>
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

    /// <summary>
    /// Vrátí pole do povolených hodnot, ať je poškodil soubor nebo úprava: neznámý jazyk je "auto",
    /// šířka se zaokrouhlí na krok 10, neznámý rozsah grafu a neplatná barva dostanou výchozí.
    /// </summary>
    public void Normalize()
    {
        if (Language is not ("auto" or "cs" or "en")) Language = "auto";
        if (!Enum.IsDefined(typeof(AdapterMode), AdapterMode)) AdapterMode = AdapterMode.Auto;
        if (!Enum.IsDefined(typeof(UnitMode), Units)) Units = UnitMode.Bytes;
        if (!Enum.IsDefined(typeof(GraphStyle), GraphStyle)) GraphStyle = GraphStyle.Overlay;
        GraphWidth = (Clamp(GraphWidth, 30, 300) + 5) / 10 * 10;
        if (!GraphRanges.Contains(GraphRangeSeconds)) GraphRangeSeconds = GraphRanges[0];
        BillingDay = Clamp(BillingDay, 1, 28);
        DownColor = IsColor(DownColor) ? DownColor : Default.Down;
        UpColor = IsColor(UpColor) ? UpColor : Default.Up;
        OverlapColor = IsColor(OverlapColor) ? OverlapColor : Default.Overlap;
    }

    /// <summary>"#RRGGBB", jak ho zapisuje výběr barvy.</summary>
    private static bool IsColor(string? s) =>
        s is { Length: 7 } && s[0] == '#' && s.Skip(1).All(Uri.IsHexDigit);

    /// <summary>Barevná předvolba: klíč jejího jména ve Strings a tři barvy "#RRGGBB".</summary>
    public sealed record Preset(string Key, string Down, string Up, string Overlap);
}

/// <summary>Načtení a uložení <see cref="AppSettings"/> do settings.json.</summary>
public static class SettingsStore
{
    public const int CurrentVersion = 1;

    /// <summary>
    /// Nastavení ze souboru; chybějící nebo poškozený soubor dává výchozí (poškozený odloží
    /// <see cref="JsonFile.ReadObject"/> stranou). Chybějící pole dostane výchozí hodnotu.
    /// </summary>
    public static AppSettings Load(string path)
    {
        var s = new AppSettings();
        var o = JsonFile.ReadObject(path);
        if (o == null) return s;
        s.Language = o.Str("Language") ?? s.Language;
        s.Monitor = o.Str("Monitor");
        s.AdapterMode = o.Enum("AdapterMode", s.AdapterMode);
        s.AdapterId = o.Str("AdapterId");
        s.AdapterName = o.Str("AdapterName");
        s.Units = o.Enum("Units", s.Units);
        s.GraphStyle = o.Enum("GraphStyle", s.GraphStyle);
        s.GraphWidth = o.Int("GraphWidth", s.GraphWidth);
        s.GraphRangeSeconds = o.Int("GraphRangeSeconds", s.GraphRangeSeconds);
        s.GraphOnTop = o.Bool("GraphOnTop", s.GraphOnTop);
        s.DownColor = o.Str("DownColor") ?? s.DownColor;
        s.UpColor = o.Str("UpColor") ?? s.UpColor;
        s.OverlapColor = o.Str("OverlapColor") ?? s.OverlapColor;
        s.StripBold = o.Bool("StripBold", s.StripBold);
        s.StripVisible = o.Bool("StripVisible", s.StripVisible);
        s.BillingDay = o.Int("BillingDay", s.BillingDay);
        s.CheckUpdates = o.Bool("CheckUpdates", s.CheckUpdates);
        s.Normalize();
        return s;
    }

    public static void Save(string path, AppSettings s) => JsonFile.Write(path, new JsonObj
    {
        ["Version"] = CurrentVersion,
        ["Language"] = s.Language,
        ["Monitor"] = s.Monitor,
        ["AdapterMode"] = s.AdapterMode.ToString(),
        ["AdapterId"] = s.AdapterId,
        ["AdapterName"] = s.AdapterName,
        ["Units"] = s.Units.ToString(),
        ["GraphStyle"] = s.GraphStyle.ToString(),
        ["GraphWidth"] = s.GraphWidth,
        ["GraphRangeSeconds"] = s.GraphRangeSeconds,
        ["GraphOnTop"] = s.GraphOnTop,
        ["DownColor"] = s.DownColor,
        ["UpColor"] = s.UpColor,
        ["OverlapColor"] = s.OverlapColor,
        ["StripBold"] = s.StripBold,
        ["StripVisible"] = s.StripVisible,
        ["BillingDay"] = s.BillingDay,
        ["CheckUpdates"] = s.CheckUpdates,
    });
}
