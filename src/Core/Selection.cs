using System.Collections.Generic;

namespace WelbeZo.Core;

/// <summary>Výsledek trojstavového výběru rozhraní: režim, vybrané Luidy a rozhraní v popředí.</summary>
public sealed record Selection(
    AdapterMode Mode,
    HashSet<ulong> Luids,
    AdapterInfo? Adapter,     // rozhraní v popředí
    int PhysicalCount)        // počet fyzických rozhraní
{
    /// <summary>Není vybrané žádné rozhraní.</summary>
    public bool IsEmpty => Luids.Count == 0;
}
