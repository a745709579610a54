using System;
using Veldetro.Core.Recording;
using Veldetro.Core.Songs;

namespace Veldetro.Midi.Recording
{
    /// <summary>A device keys are played on: each press and release is raised as it happens.</summary>
    public interface IRecordingInputDevice
    {
        string DeviceName { get; }

        InstrumentCategory InstrumentCategory { get; }

        /// <summary>A key pressed (true) or released (false).</summary>
        event Action<PlayedNote, bool> NoteReceived;
    }
}
