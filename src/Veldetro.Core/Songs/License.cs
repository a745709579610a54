namespace Veldetro.Core.Songs;

/// <summary>The terms a work (a song, a sound font) is shared under.</summary>
public enum License
{
    Private,
    Unknown,
    Public,
    Reserved,
    Custom,
    CcByNcNd,
    CcByNd,
    CcByNc,
    CcByNcSa,
    CcBySa,
    CcBy,
    Gpl,
    Mit,
    Cc0,
    PublicDomain,
    Exercise,
}
