using System;
using System.Linq;

namespace Lib
{
    /// <summary>A smoke launch: the player was started with --smoke outside production; only then do remote-control
    /// links drive the UI.</summary>
    public static class RemoteControlLaunch
    {
        public const string SmokeArgument = "--smoke";

        /// <summary>
        /// Needs --smoke among the arguments and an environment other than "production", compared
        /// ignoring case. A null environment is not production.
        /// </summary>
        public static bool IsSmokeLaunch(string[] args, string env) =>
            args.Contains(SmokeArgument) && !string.Equals(env, "production", StringComparison.OrdinalIgnoreCase);

        /// <summary>The value of a --name=value argument, or null.</summary>
        public static string Argument(string[] args, string name) =>
            args.FirstOrDefault(a => a.StartsWith(name + "=", StringComparison.Ordinal))?[(name.Length + 1)..];
    }
}
