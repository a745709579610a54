using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Threading.Tasks;
using IZ.Core.Auth;
using IZ.Core.Contexts;
using IZ.Core.Data;
using IZ.Core.Data.Attributes;
using Veldetro.Core.Songs;
using Veldetro.Core.Users;

namespace Veldetro.Core.Synths;

/// <summary>
/// A sampled instrument: a mapping from notes to recorded samples. The model is the rows;
/// the .sf2 bytes are referenced only by their symbolic id (<see cref="FileId"/>).
/// </summary>
[Table("SoundFonts")]
[ApiIndex(nameof(UserId), nameof(DeletedAt), nameof(UpdatedAt))]
// One instrument per operation id and user.
[ApiIndex(nameof(UserId), nameof(OperationId), IsUnique = true)]
public class SoundFont : ModelId, IAmLicensed
{
    /// <summary>The author.</summary>
    [MaxLength(255)]
    [ForeignKey(nameof(User))]
    public string? UserId { get; set; }

    public TuneUser? User { get; set; }

    [MaxLength(128)]
    public string Name { get; set; }

    public License License { get; set; }

    /// <summary>The author's credit line, free text as on a song.</summary>
    [MaxLength(1024)]
    public string? AttributionLine { get; set; }

    /// <summary>Stored as its name, not its number.</summary>
    [Column(TypeName = "varchar(32)")]
    public InstrumentCategory InstrumentCategory { get; set; }

    /// <summary>
    /// Stored as text like InstrumentCategory, so every SynthVisibility name must fit in 16
    /// characters.
    /// </summary>
    [Column(TypeName = "varchar(16)")]
    public SynthVisibility Visibility { get; set; }

    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// This is a concurrency token. An update sends the UpdatedAt it read and fails if the row's
    /// value has changed since, so each save must set a new value or concurrent edits go
    /// undetected.
    /// </summary>
    [ConcurrencyCheck] public DateTime? UpdatedAt { get; set; }

    /// <summary>Soft delete marker.</summary>
    public DateTime? DeletedAt { get; set; }

    /// <summary>The symbolic file key of the instrument's .sf2 bytes.</summary>
    [MaxLength(128)]
    public string? FileId { get; set; }

    /// <summary>
    /// This is not a column. Only FileId is stored, and GetFile resolves the file when asked.
    /// </summary>
    [NotMapped]
    public InstrumentSynthFile? File { get; set; }

    /// <summary>When the instrument was published.</summary>
    public DateTime? PublishedAt { get; set; }

    /// <summary>The digest of the file's bytes.</summary>
    [MaxLength(64)]
    public string? ContentDigest { get; set; }

    /// <summary>The file id of the instrument this one was made from.</summary>
    [MaxLength(128)]
    public string? DerivedFromFileId { get; set; }

    [MaxLength(64)]
    public string? OperationId { get; set; }

    [ApiFormat]
    public async Task<SoundFontZone[]> GetZones()
    {
        // Zones are found by a SoundFontZone.SoundFontId equal to this Id.
        return await this.ResolveArray<SoundFontZone>(Id, nameof(Zones), nameof(SoundFontZone.SoundFontId));
    }

    [ApiFormat]
    public async Task<InstrumentSynthFile?> GetFile()
    {
        return await ResolveLocalId<InstrumentSynthFile>(nameof(File)).Optional();
    }

    /// <summary>
    /// Starts empty, never null, so a new instrument can take zones at once.
    /// </summary>
    public List<SoundFontZone> Zones { get; set; } = [];
}
