using System;
using System.Linq;
using System.Text.RegularExpressions;
using WelbeZo.Core;
using Xunit;

namespace WelbeZo.Tests;

/// <summary>What the program shows and decides from text: units, strings, the update feed and the install folder.</summary>
public class FormatTests
{
    [Fact]
    public void Units_RateAndSize()
    {
        Assert.Equal("3,4 MB/s", Units.Rate(3.4 * 1024 * 1024, UnitMode.Bytes, czech: true));
        Assert.Equal("1.0 Mb/s", Units.Rate(125_000, UnitMode.Bits, czech: false));
        Assert.Equal("1.0 KB/s", Units.Rate(999.6, UnitMode.Bytes, czech: false));
        Assert.Equal("12 KB/s", Units.Rate(12.4 * 1024, UnitMode.Bytes, czech: false));
        Assert.Equal(("0", "B/s"), Units.RateParts(double.NaN, UnitMode.Bytes, czech: false));
        Assert.Equal("5000 Gb/s", Units.Rate(625e9, UnitMode.Bits, czech: false));

        Assert.Equal("999 B", Units.Size(999, czech: true));
        Assert.Equal("0,98 KB", Units.Size(1000, czech: true));
        Assert.Equal("12.3 MB", Units.Size((ulong)(12.3 * 1024 * 1024), czech: false));
        Assert.Equal("2048 TB", Units.Size(2048UL << 40, czech: false));
    }

    [Fact]
    public void Strings_BothTablesHoldTheSameKeysAndPlaceholders()
    {
        Assert.Equal(Strings.Cs.Keys.OrderBy(k => k), Strings.En.Keys.OrderBy(k => k));
        foreach (var key in Strings.Cs.Keys)
            Assert.True(Placeholders(Strings.Cs[key]) == Placeholders(Strings.En[key]), key);
        Assert.Equal("NoSuchKey", Strings.T("NoSuchKey"));
        Assert.Equal("cs", Strings.Resolve("cs"));
    }

    private static string Placeholders(string s)
        => string.Join(",", Regex.Matches(s, @"\{\d\}").Select(m => m.Value).Distinct().OrderBy(v => v));

    [Fact]
    public void UpdateFeed_AnnouncesOnlyNewerVersions()
    {
        var current = new Version(1, 2, 0, 0);
        var update = UpdateInfo.ParseIfNewer("{\"version\":\"1.3.0\",\"url\":\"https://example.org/get\"}", current);
        Assert.Equal((new Version(1, 3, 0), "https://example.org/get"), (update!.Version, update.Url));
        Assert.Equal(UpdateInfo.HomeUrl, UpdateInfo.ParseIfNewer("{\"version\":\"2.0\",\"url\":\"http://example.org/\"}", current)!.Url);
        Assert.Null(UpdateInfo.ParseIfNewer("{\"version\":\"1.2.0.5\"}", current));
        Assert.Null(UpdateInfo.ParseIfNewer("{\"version\":\"1.1.9\"}", current));
        Assert.Null(UpdateInfo.ParseIfNewer("{\"version\":\"2\"}", current));
        Assert.Null(UpdateInfo.ParseIfNewer("[\"1.9\"]", current));
        Assert.Null(UpdateInfo.ParseIfNewer("{\"version\":", current));
    }

    [Fact]
    public void Install_DetectsModeFromTheExeFolder()
    {
        // Built with this system's separator, as the program builds them on Windows.
        string pf = System.IO.Path.Combine("C:", "Program Files"), local = System.IO.Path.Combine("C:", "Users", "eva", "Local");
        Assert.Equal(InstallMode.AllUsers, InstallInfo.DetectMode(System.IO.Path.Combine("c:", "program files", "TRAFFICBAR") + "\\", pf, local));
        Assert.Equal(InstallMode.CurrentUser, InstallInfo.DetectMode(InstallInfo.TargetDir(InstallMode.CurrentUser, pf, local), pf, local));
        Assert.Equal(InstallMode.None, InstallInfo.DetectMode(System.IO.Path.Combine(pf, "TrafficBar", "bin"), pf, local));
        Assert.Equal(InstallMode.None, InstallInfo.DetectMode(local, pf, local));
        Assert.Throws<ArgumentOutOfRangeException>(() => InstallInfo.TargetDir(InstallMode.None, pf, local));
        Assert.Equal("\"C:\\a b\\TrafficBar.exe\" --autostart", InstallInfo.Command(@"C:\a b\TrafficBar.exe", "--autostart"));
        Assert.True(InstallInfo.IsUpgrade(new Version(1, 0), new Version(1, 1)));
        Assert.False(InstallInfo.IsUpgrade(null, new Version(1, 1)));
    }
}
