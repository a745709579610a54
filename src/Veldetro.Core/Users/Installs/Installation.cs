using IZ.Core.Data;

namespace Veldetro.Core.Users.Installs;

/// <summary>The app install a client says it runs on.</summary>
public class Installation : TransientObject
{
    /// <summary>The install's own id, made when the app was installed.</summary>
    public string ClientId { get; set; } = "";
}
