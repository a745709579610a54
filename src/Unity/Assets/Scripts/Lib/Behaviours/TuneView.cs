namespace Lib.Behaviours
{
    /// <summary>A UI behaviour that builds its UI once (<see cref="InflateUI"/>): when it starts, or when first asked to show something.</summary>
    public class TuneView : TuneUiBehaviour
    {
        public bool IsInflated { get; private set; }

        /// <summary>Finds the document's elements and sets up the controllers over them.</summary>
        protected virtual void InflateUI()
        {
        }

        public void Inflate()
        {
            if (IsInflated) return;
            IsInflated = true;
            InflateUI();
        }

        private void Start() => Inflate();
    }
}
