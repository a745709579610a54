using IZ.Core.Data;

namespace Veldetro.Core.Users;

/// <summary>An account.</summary>
public class TuneUser : ModelId
{
}
