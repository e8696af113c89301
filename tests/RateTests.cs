/*
 * Exercises the per-second traffic path. AdapterSelector.Resolve picks which adapter identifiers
 * count. RateCalculator.Update turns those adapters' cumulative byte counters into per-second
 * rates against its stored baseline, dividing by the difference between the timestamps given as
 * the third argument. RateHistory keeps one slot per second for statistics and drawing.
 */
using System.Collections.Generic;
using System.Linq;
using WelbeZo.Core;
using Xunit;

namespace WelbeZo.Tests;

/// <summary>The one-second sample: which adapters count, how their counters become a rate, and the history.</summary>
public class RateTests
{
    private static AdapterInfo Adapter(ulong luid, uint index, bool physical, bool up, ulong rx, ulong tx, string id = "")
        => new(luid, index, id == "" ? "id" + luid : id, "Adapter " + luid, "desc", physical, up, rx, tx);

    [Fact]
    public void Sample_CountsOnlySelectedAdaptersAndRestartsAfterReset()
    {
        var first = new List<AdapterInfo> { Adapter(1, 10, true, true, 1000, 500), Adapter(2, 20, true, true, 9000, 9000) };
        // Interface index 10 belongs to adapter 1, so Auto keeps it even though adapter 2 moves
        // far more bytes.
        var sel = AdapterSelector.Resolve(first, 10, AdapterMode.Auto, null);
        Assert.Equal(new HashSet<ulong> { 1 }, sel.Luids);

        var calc = new RateCalculator();
        // The first update has no baseline, so it yields no valid sample.
        Assert.False(calc.Update(first, sel.Luids, 0).Valid);

        var second = new List<AdapterInfo> { Adapter(1, 10, true, true, 3000, 1500), Adapter(2, 20, true, true, 99000, 99000) };
        // From time 0 to 2.0, adapter 1 moved 2000 down and 1000 up, giving 1000 and 500 per
        // second; adapter 2's jump is ignored because it is not selected.
        var r = calc.Update(second, sel.Luids, 2.0);
        Assert.True(r.Valid);
        Assert.Equal((2000UL, 1000UL), (r.DownBytes, r.UpBytes));
        Assert.Equal((1000.0, 500.0), (r.Down, r.Up));

        // Reset drops the baseline, so only the second update after it is valid.
        calc.Reset();
        Assert.False(calc.Update(second, sel.Luids, 3.0).Valid);
        Assert.True(calc.Update(second, sel.Luids, 4.0).Valid);
    }

    [Fact]
    public void Calculator_IgnoresCounterDropsNewAdaptersAndZeroTime()
    {
        var calc = new RateCalculator();
        var luids = new HashSet<ulong> { 1, 2 };
        calc.Update(new List<AdapterInfo> { Adapter(1, 1, true, true, 5000, 5000) }, luids, 1);
        // Adapter 1 was reset (counters went down) and adapter 2 has no baseline yet.
        var next = new List<AdapterInfo> { Adapter(1, 1, true, true, 10, 6000), Adapter(2, 2, true, true, 7000, 7000) };
        var r = calc.Update(next, luids, 2);
        Assert.True(r.Valid);
        // Adapter 1's download counter fell from 5000 to 10, and its risen upload is not counted
        // either; adapter 2 is first seen here. Both sums are zero, yet the sample stays valid.
        Assert.Equal((0UL, 0UL), (r.DownBytes, r.UpBytes));
        // Both now have a baseline and count again; no time passing gives no valid sample.
        var later = new List<AdapterInfo> { Adapter(1, 1, true, true, 110, 6100), Adapter(2, 2, true, true, 7100, 7100) };
        // No time has passed, but this call's counters still become the baseline, which is why the
        // next line expects 100 plus 100.
        Assert.False(calc.Update(later, luids, 2).Valid);
        Assert.Equal(200UL, calc.Update(new List<AdapterInfo> { Adapter(1, 1, true, true, 210, 6200), Adapter(2, 2, true, true, 7200, 7200) }, luids, 3).DownBytes);
    }

    [Fact]
    public void Selector_ResolvesEachMode()
    {
        var all = new List<AdapterInfo>
        {
            Adapter(1, 10, true, false, 0, 0, "AAA"),
            Adapter(2, 20, true, true, 500, 300),
            Adapter(3, 30, true, true, 700, 0),
            Adapter(4, 40, false, true, 99999, 0),
        };
        // The internet interface is down, so Auto takes the busiest physical adapter that is up.
        var auto = AdapterSelector.Resolve(all, 10, AdapterMode.Auto, null);
        // Adapter 4 is busiest but not physical; adapter 2 beats adapter 3 on download plus
        // upload, 800 against 700, though adapter 3 downloads more.
        Assert.Equal(2UL, auto.Adapter!.Luid);
        Assert.Equal(3, auto.PhysicalCount);

        var physical = AdapterSelector.Resolve(all, null, AdapterMode.AllPhysical, null);
        Assert.Equal(new HashSet<ulong> { 1, 2, 3 }, physical.Luids);
        // AllPhysical includes the down adapter and names no single adapter.
        Assert.Null(physical.Adapter);

        Assert.Equal(1UL, AdapterSelector.Resolve(all, null, AdapterMode.Specific, "aaa").Adapter!.Luid);
        var missing = AdapterSelector.Resolve(all, 20, AdapterMode.Specific, "gone");
        // An unknown id gives an empty selection, with no fallback to the internet interface.
        Assert.True(missing.IsEmpty);
        Assert.Equal(AdapterMode.Specific, missing.Mode);

        Assert.Equal(AdapterMode.Auto, AdapterSelector.Resolve(all, 20, (AdapterMode)7, null).Mode);
        // Listed: up before down, physical before virtual.
        Assert.Equal(new ulong[] { 2, 3, 4, 1 }, AdapterSelector.Listable(all).Select(a => a.Luid));
    }

    [Fact]
    public void History_LeavesGapsOutOfStatistics()
    {
        var h = new RateHistory(maxSeconds: 10);
        h.Add(100, 10);
        h.Add(300, 30);
        h.AddGap(3);
        h.Add(200, 20);
        // The slots hold 100, 300, three gaps and 200. The result is the peaks followed by the
        // means of the three real samples; counting gaps as zero would give 100 instead of 200.
        Assert.Equal((300.0, 30.0, 200.0, 20.0), h.Stats(60));
        Assert.Equal((200.0, 20.0, 200.0, 20.0), h.Stats(3));
        Assert.Equal((0.0, 0.0, 0.0, 0.0), h.Stats(0));

        // Older samples fall out once maxSeconds is full; a long sleep leaves only the gap.
        h.AddGap(1000);
        // A 1000-second gap overflows the 10-second capacity and leaves only gaps.
        Assert.Equal((0.0, 0.0, 0.0, 0.0), h.Stats(60));
        var (down, _) = h.Newest(2);
        // Gap slots read as NaN, not zero.
        Assert.True(double.IsNaN(down[0]) && double.IsNaN(down[1]));
        h.Add(5, 1);
        // Newest lists oldest first, so the sample just added sits at the last index.
        Assert.Equal(5.0, h.Newest(2).Down[1]);
    }
}
