using System;

namespace Veldetro.Core.Users;

[Flags]
public enum TuneUserFlag : ulong
{
    None = 0,

    /// <summary>May write page drafts; set by an administrator.</summary>
    Author = 1 << 0,

    /// <summary>The product's own traffic, kept out of learner counts; set by an administrator.</summary>
    Internal = 1 << 1,

    /// <summary>Has played a song.</summary>
    PlayedSong = 1 << 2,
}
