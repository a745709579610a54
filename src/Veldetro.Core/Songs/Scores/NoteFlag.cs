/*
 * Marks a note with Rest when it sounds nothing.
 */
using System;

namespace Veldetro.Core.Songs.Scores;

[Flags]
public enum NoteFlag
{
    None = 0,
    Rest = 1,
}
