using System;

namespace Veldetro.Core.Songs;

/// <summary>What a license lets others do, and what it asks of them.</summary>
[Flags]
public enum LicenseGrant
{
    None = 0,
    DerivativeWork = 1 << 0,
    Redistribute = 1 << 1,
    CommercialUse = 1 << 2,
    AttributionRequired = 1 << 3,
    ShareAlike = 1 << 4,
}
