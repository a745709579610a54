namespace Veldetro.Core.Recording;

/// <summary>The keys pressed and released on an input device since last asked, in order.</summary>
public interface INoteRecording
{
    bool TryTakeNote(out PlayedNote note, out bool pressed);
}
