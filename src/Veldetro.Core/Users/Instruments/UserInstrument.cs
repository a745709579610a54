using IZ.Core.Data;

namespace Veldetro.Core.Users.Instruments;

/// <summary>A keyboard a musician plays, and the synthesizer it sounds with.</summary>
public class UserInstrument : ModelId
{
    public string UserId { get; set; } = "";

    public string DisplayName { get; set; } = "";

    /// <summary>The synthesizer it plays; its category's default when null.</summary>
    public string? SynthId { get; set; }
}
