using System;
using System.Collections.Generic;
using System.Linq;

namespace WelbeZo.Core;

/// <summary>Trojstavový výběr rozhraní + doporučené rozhraní.</summary>
public static class AdapterSelector
{
    /// <summary>
    /// Doporučené rozhraní: to, přes které vede cesta do internetu, je-li aktivní;
    /// jinak aktivní fyzický adaptér s největším součtem přijatých a odeslaných bajtů.
    /// </summary>
    public static AdapterInfo? Recommend(IReadOnlyList<AdapterInfo> all, uint? internetIndex)
    {
        if (internetIndex is uint idx)
        {
            // The internet interface counts only while it is up, so a down route target falls
            // through to the byte-count pick.
            var byInternet = all.FirstOrDefault(a => a.Index == idx && a.IsUp);
            if (byInternet != null) return byInternet;
        }
        // Ordering by total bytes: received 500 and sent 300 gives 800, which beats an adapter at
        // 700. Empty input gives null.
        return all.Where(a => a.IsPhysical && a.IsUp)
                  .OrderByDescending(a => a.ReceivedBytes + a.SentBytes)
                  .FirstOrDefault();
    }

    /// <summary>
    /// Seznam do menu a Settings: aktivní nebo fyzická rozhraní; aktivní a fyzická první, pak podle jména.
    /// </summary>
    public static IReadOnlyList<AdapterInfo> Listable(IReadOnlyList<AdapterInfo> all) =>
        all.Where(a => a.IsUp || a.IsPhysical)
           .OrderByDescending(a => a.IsUp)
           .ThenByDescending(a => a.IsPhysical)
           .ThenBy(a => a.Name, System.StringComparer.CurrentCultureIgnoreCase)
           .ToList();

    /// <summary>Vyřeší Mode → HashSet&lt;Luid&gt; + rozhraní v popředí (v režimu Auto doporučené rozhraní).</summary>
    public static Selection Resolve(IReadOnlyList<AdapterInfo> all, uint? internetIndex, AdapterMode mode, string? adapterId)
    {
        // PhysicalCount is always the number of physical adapters, whichever mode is chosen.
        var physical = all.Where(a => a.IsPhysical).ToList();
        switch (mode)
        {
            case AdapterMode.AllPhysical:
                // No foreground adapter here, and the set is empty when there are no physical
                // adapters.
                return new Selection(mode, physical.Select(a => a.Luid).ToHashSet(), null, physical.Count);
            case AdapterMode.Specific:
                // An unknown or null id gives an empty selection, and IsEmpty is then true; it
                // does not fall back to Auto.
                var specific = all.FirstOrDefault(a => string.Equals(a.Id, adapterId, StringComparison.OrdinalIgnoreCase));
                return new Selection(mode, specific is null ? new() : new() { specific.Luid }, specific, physical.Count);
            // Any mode other than the two above is treated as Auto, and the returned Mode is
            // rewritten to Auto.
            default: // AdapterMode.Auto
                var auto = Recommend(all, internetIndex);
                return new Selection(AdapterMode.Auto, auto is null ? new() : new() { auto.Luid }, auto, physical.Count);
        }
    }
}
