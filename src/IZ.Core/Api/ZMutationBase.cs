using IZ.Core.Contexts;

namespace IZ.Core.Api;

/// <summary>An API class whose methods change data.</summary>
public abstract class ZMutationBase : ZQueryBase
{
    protected ZMutationBase(IZContext context) : base(context)
    {
    }
}
