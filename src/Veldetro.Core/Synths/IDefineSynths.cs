namespace Veldetro.Core.Synths;

/// <summary>Something that defines the synthesizers a program offers.</summary>
public interface IDefineSynths {
}
