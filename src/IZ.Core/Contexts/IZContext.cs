namespace IZ.Core.Contexts;

/// <summary>The app as every class reaches it: settings, storage, data, log and identity.</summary>
public interface IZContext
{
}
