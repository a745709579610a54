namespace Veldetro.Core.Time;

/// <summary>Something that lasts a number of beats.</summary>
public interface IMicroTimeDuration
{
    /// <summary>The duration, in beats.</summary>
    decimal Td { get; }
}
