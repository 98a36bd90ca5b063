using System;
using UnityEngine;

namespace RiskOfInvincible.Core;

[Flags]
public enum FactionTag { Viltrumite = 1, EarthsDefenders = 2, CoalitionOfPlanets = 4 }

public class FactionIdentity : MonoBehaviour
{
    /// <summary>
    /// A public field, so tags configured on a body prefab are copied to every spawned body.
    /// </summary>
    public FactionTag Tags;
    public FactionIdentity Configure(FactionTag tags) { Tags |= tags; return this; }
    public bool Has(FactionTag tag) => (Tags & tag) == tag;
}
