namespace Veldetro.Core.Sounds.Notes;

/// <summary>The pitch of a sounded note.</summary>
public class NotePitch {
}
