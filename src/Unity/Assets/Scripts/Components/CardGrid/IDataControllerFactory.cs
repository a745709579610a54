namespace Components.CardGrid
{
    /// <summary>Makes the controller that shows an item.</summary>
    public interface IDataControllerFactory<in T, out C>
    {
        C CreateController(T data);
    }
}
