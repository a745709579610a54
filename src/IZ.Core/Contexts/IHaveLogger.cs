using Serilog;

namespace IZ.Core.Contexts;

/// <summary>Something that logs through the app's Serilog logger.</summary>
public interface IHaveLogger
{
    ILogger Log { get; }
}
