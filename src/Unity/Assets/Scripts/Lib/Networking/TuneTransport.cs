namespace Lib.Networking
{
    /// <summary>How long a web request may take.</summary>
    public record TransferPolicy(int TimeoutSeconds);

    /// <summary>The app's transfer policy.</summary>
    public static class TuneTransport
    {
        public static readonly TransferPolicy Policy = new(TimeoutSeconds: 30);
    }
}
