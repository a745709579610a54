// Stand-in for Zenject's [Inject]: marks the method (and its parameters) that the container calls with the
// scene's bound instances.
namespace Zenject
{
    /// <summary>
    /// Unlike Zenject's, this attribute cannot mark a constructor.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Method | System.AttributeTargets.Parameter | System.AttributeTargets.Field | System.AttributeTargets.Property)]
    public sealed class InjectAttribute : System.Attribute
    {
    }
}
