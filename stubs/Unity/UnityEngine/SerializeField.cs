// Stand-in for Unity's [SerializeField]: a field the scene sets (here, the player sets it).
namespace UnityEngine
{
    [System.AttributeUsage(System.AttributeTargets.Field)]
    public sealed class SerializeField : System.Attribute
    {
    }
}
