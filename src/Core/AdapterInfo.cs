using System;
using WelbeZo.Core.Interop;

namespace WelbeZo.Core;

/// <summary>Jeden síťový adaptér vrácený z GetIfTable2.</summary>
public sealed record AdapterInfo(ulong Luid, uint Index, string Id, string Name, string Description,
                                 bool IsPhysical, bool IsUp, ulong ReceivedBytes, ulong SentBytes);
