using System.Threading.Tasks;

namespace IZ.Core.Api;

/// <summary>An API call ready to run.</summary>
public interface IZResult<T>
{
    /// <summary>The API method's name.</summary>
    string Name { get; }

    /// <summary>The output format the caller asked for (e.g. "Lite"), or null.</summary>
    string? Format { get; }

    /// <summary>Checks the method's [ApiAuthorize] against the caller, then runs it.</summary>
    Task<T> Execute(string? format = null);
}
