namespace Lib.Behaviours
{
    /// <summary>A UI behaviour that builds its UI when it starts, or when first asked to show something.</summary>
    public class TuneView : TuneUiBehaviour
    {
        private void Start() => Inflate();
    }
}
