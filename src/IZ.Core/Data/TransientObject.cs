namespace IZ.Core.Data;

/// <summary>A data object that is handed around (a request body, a wire form) but never stored as a row.</summary>
public abstract class TransientObject
{
}
