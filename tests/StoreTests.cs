/*
 * Checks what is kept on disk: MiniJson writing and parsing JsonObj trees, JsonObj's typed getters
 * with fallbacks, SettingsStore and AppSettings.Normalize, and UsageStore's per-day byte totals
 * with Billing periods. File tests write into a TempDir, whose folder is not created up front.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WelbeZo.Core;
using Xunit;

namespace WelbeZo.Tests;

/// <summary>What is kept on disk: JSON itself, the settings and the data used per day and period.</summary>
public class StoreTests
{
    [Fact]
    public void Json_RoundTripsEveryStoredType()
    {
        var o = new JsonObj
        {
            ["Text"] = "a \"quoted\" \\ line\nnext\u0001",
            ["Int"] = 42,
            ["Big"] = ulong.MaxValue,
            ["Double"] = 12.5,
            ["Decimal"] = -0.25m,
            ["Yes"] = true,
            ["None"] = null,
            ["List"] = new List<object> { 1, "x", new JsonObj { ["Inner"] = false } },
            ["Empty"] = new JsonObj(),
        };
        o["Int"] = 43; // replaced in place, not added twice
        var back = (JsonObj)MiniJson.Parse(MiniJson.Write(o))!;

        Assert.Equal(o["Text"], back.Str("Text"));
        Assert.Equal(43, back.Int("Int", 0));
        Assert.Equal(ulong.MaxValue, back.ULong("Big"));
        // Numbers are read back as decimal, so a double 12.5 returns as 12.5m.
        Assert.Equal(12.5m, back["Double"]);
        Assert.Equal(-0.25m, back["Decimal"]);
        Assert.True(back.Bool("Yes", false));
        Assert.Null(back["None"]);
        var list = Assert.IsType<List<object>>(back["List"], exactMatch: false);
        Assert.Equal("x", list[1]);
        Assert.False(((JsonObj)list[2]).Bool("Inner", true));
        // Keys come back in insertion order, with Int still in its first place after replacement.
        Assert.Equal(new[] { "Text", "Int", "Big", "Double", "Decimal", "Yes", "None", "List", "Empty" },
            System.Linq.Enumerable.Select(back, p => p.Key));
        // A number too large for decimal comes back as double.
        Assert.Equal(1e300, MiniJson.Parse("1e300"));
        Assert.Equal("é\"", MiniJson.Parse("\"\\u00e9\\\"\""));
    }

    /// <summary>
    /// The cases are: empty text, an unclosed object, a missing colon, a trailing comma, text after
    /// the value, a truncated literal, an unclosed string, a leading zero, a bare minus, no digits
    /// after the point, and an unknown escape.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("{")]
    [InlineData("{\"a\" 1}")]
    [InlineData("[1,]")]
    [InlineData("{\"a\":1} x")]
    [InlineData("tru")]
    [InlineData("\"open")]
    [InlineData("01")]
    [InlineData("-")]
    [InlineData("1.")]
    [InlineData("\"\\x\"")]
    public void Json_RejectsMalformedText(string text)
        => Assert.Throws<FormatException>(() => MiniJson.Parse(text));

    [Fact]
    public void JsonObj_ReadsTypedValuesWithFallbacks()
    {
        var o = (JsonObj)MiniJson.Parse("{\"mode\":\"allphysical\",\"num\":2,\"bad\":\"7\",\"big\":1e12,\"neg\":-5,\"MODE\":\"Specific\"}")!;
        Assert.Equal(AdapterMode.Specific, o.Enum("mode", AdapterMode.Auto)); // the last duplicate wins, any case
        // A number maps onto the enum by value; the string "7" yields the fallback.
        Assert.Equal(GraphStyle.SideBySide, o.Enum("num", GraphStyle.Overlay));
        Assert.Equal(UnitMode.Bits, o.Enum("bad", UnitMode.Bits));
        // 1e12 does not fit an int, so the fallback comes back.
        Assert.Equal(-1, o.Int("big", -1));
        // A negative number read as ulong gives 0.
        Assert.Equal(0UL, o.ULong("neg"));
        Assert.Equal(3, o.Int("missing", 3));
    }

    [Fact]
    public void Settings_SaveLoadAndDamagedFile()
    {
        using var dir = new TempDir();
        string path = dir.File("settings.json");
        // A missing file yields defaults, and the default down colour comes from the second
        // preset, PresetDefault.
        var fresh = SettingsStore.Load(path);
        Assert.True(fresh.StripVisible && fresh.CheckUpdates);
        Assert.Equal(("auto", AdapterMode.Auto, 1), (fresh.Language, fresh.AdapterMode, fresh.BillingDay));
        Assert.Equal(AppSettings.Presets[1].Down, fresh.DownColor);

        fresh.Language = "cs";
        fresh.AdapterMode = AdapterMode.Specific;
        fresh.AdapterId = "{abc}";
        fresh.Units = UnitMode.Bits;
        fresh.GraphStyle = GraphStyle.Mirror;
        fresh.GraphWidth = 120;
        fresh.GraphRangeSeconds = 3600;
        fresh.UpColor = "#123456";
        fresh.StripVisible = false;
        fresh.BillingDay = 15;
        fresh.Monitor = @"\\.\DISPLAY2";
        SettingsStore.Save(path, fresh);
        var loaded = SettingsStore.Load(path);
        Assert.Equal(("cs", AdapterMode.Specific, "{abc}", UnitMode.Bits, GraphStyle.Mirror),
            (loaded.Language, loaded.AdapterMode, loaded.AdapterId, loaded.Units, loaded.GraphStyle));
        Assert.Equal((120, 3600, "#123456", false, 15, @"\\.\DISPLAY2"),
            (loaded.GraphWidth, loaded.GraphRangeSeconds, loaded.UpColor, loaded.StripVisible, loaded.BillingDay, loaded.Monitor));

        // For truncated JSON, Load returns defaults instead of throwing and leaves a file with the
        // .poskozeny suffix.
        File.WriteAllText(path, "{ \"Language\": \"cs\", ");
        Assert.Equal("auto", SettingsStore.Load(path).Language);
        Assert.True(File.Exists(path + ".poskozeny"));
    }

    [Fact]
    public void Settings_NormalizeBringsFieldsBackIntoRange()
    {
        var s = new AppSettings
        {
            Language = "de", GraphWidth = 37, GraphRangeSeconds = 100, BillingDay = 31,
            DownColor = "red", UpColor = "#12345G", OverlapColor = "#abcdef", GraphStyle = (GraphStyle)9,
        };
        // Language de becomes auto; width 37 becomes 40, and later 5 becomes 30; range 100 becomes
        // 60; billing day 31 becomes 28, and 0 becomes 1; red and #12345G fall back to the default
        // preset while #abcdef stays; style 9 becomes Overlay.
        s.Normalize();
        Assert.Equal(("auto", 40, 60, 28), (s.Language, s.GraphWidth, s.GraphRangeSeconds, s.BillingDay));
        Assert.Equal((AppSettings.Presets[1].Down, AppSettings.Presets[1].Up, "#abcdef"), (s.DownColor, s.UpColor, s.OverlapColor));
        Assert.Equal(GraphStyle.Overlay, s.GraphStyle);
        s.GraphWidth = 5;
        s.BillingDay = 0;
        s.Normalize();
        Assert.Equal((30, 1), (s.GraphWidth, s.BillingDay));
        Assert.Equal(new[] { "PresetClassic", "PresetDefault", "PresetViolet", "PresetContrast" },
            System.Linq.Enumerable.Select(AppSettings.Presets, p => p.Key));
    }

    [Fact]
    public void Usage_CountsByDayAndBillingPeriod()
    {
        using var dir = new TempDir();
        string path = dir.File("usage.json");
        var usage = new UsageStore(path);
        // 23:59 on the 14th and 00:01 on the 15th land on different days.
        usage.Add(new DateTime(2026, 3, 14, 23, 59, 0), 100, 10);
        usage.Add(new DateTime(2026, 3, 15, 0, 1, 0), 200, 20);
        usage.Add(new DateTime(2026, 4, 14, 12, 0, 0), 400, 40);
        usage.Add(new DateTime(2026, 4, 15, 12, 0, 0), 800, 80);
        usage.Add(new DateTime(2026, 4, 16), 0, 0);
        // Add sets Dirty and Save clears it.
        Assert.True(usage.Dirty);
        usage.Save();
        Assert.False(usage.Dirty);

        var loaded = new UsageStore(path);
        loaded.Load();
        Assert.Equal(200UL, loaded.Day(new DateTime(2026, 3, 15)).Down);
        Assert.Equal(0UL, loaded.Day(new DateTime(2026, 4, 16)).Down);
        // With billing day 15, the period containing April 1 runs from March 15 to April 14. That
        // gives 200 plus 400 down and 20 plus 40 up, leaving out the 14th and 15th outside it.
        var (down, up, from, to) = loaded.Period(new DateTime(2026, 4, 1), 15);
        Assert.Equal((600UL, 60UL, new DateTime(2026, 3, 15), new DateTime(2026, 4, 14)), (down, up, from, to));
    }

    [Fact]
    public void Billing_PeriodStartsOnClampedDay()
    {
        // March 10 falls before the 15th, so the period began on February 15, at midnight despite
        // the 18:00 input.
        Assert.Equal(new DateTime(2026, 2, 15), Billing.PeriodStart(new DateTime(2026, 3, 10, 18, 0, 0), 15));
        Assert.Equal(new DateTime(2026, 3, 15), Billing.PeriodStart(new DateTime(2026, 3, 15), 15));
        // Day 31 is clamped to February's last day, and day 0 counts as day 1.
        Assert.Equal(new DateTime(2026, 2, 28), Billing.PeriodStart(new DateTime(2026, 3, 1), 31));
        Assert.Equal(new DateTime(2026, 1, 1), Billing.PeriodStart(new DateTime(2026, 1, 20), 0));
    }

    [Fact]
    public void Usage_SkipsBadEntriesAndPrunesOldDaysOnSave()
    {
        using var dir = new TempDir();
        string path = dir.File("usage.json");
        // One day older than KeepDays, counted back from today.
        DateTime oldDay = DateTime.Today.AddDays(-UsageStore.KeepDays - 1);
        string old = oldDay.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        Directory.CreateDirectory(dir.Path);
        // Besides the old day, the file holds a key that is not a date and a day whose value is a
        // bare number; Load skips both and still reads the old day.
        File.WriteAllText(path, "{\"Days\":{\"" + old + "\":{\"Down\":5,\"Up\":5},\"nonsense\":{\"Down\":7},\"2026-01-02\":3}}");
        var usage = new UsageStore(path);
        usage.Load();
        Assert.Equal(5UL, usage.Day(oldDay).Down);
        // Load keeps the old day, giving 5; Save prunes it, so reloading gives 0.
        usage.Save();
        usage.Load();
        Assert.Equal(0UL, usage.Day(oldDay).Down);
    }
}
