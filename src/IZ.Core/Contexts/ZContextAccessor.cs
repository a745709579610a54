namespace IZ.Core.Contexts;

/// <summary>Holds the context of a service scope, so the scope's services can ask for it.</summary>
public sealed class ZContextAccessor
{
    public IZContext Context { get; set; }
}
