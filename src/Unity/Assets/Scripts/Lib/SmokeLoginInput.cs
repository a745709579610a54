using System;
using System.Linq;
using System.Text;

namespace Lib
{
    /// <summary>Lets one login be submitted from the loopback listener, on a launch with --smoke-login, within its
    /// first 30 seconds.</summary>
    public sealed class SmokeLoginInput
    {
        public const string Argument = "--smoke-login";
        /// <summary>
        /// 30 seconds, counted from arming.
        /// </summary>
        public const long WindowMilliseconds = 30000L;

        /// <summary>
        /// Milliseconds from the same clock the callers pass in as nowMilliseconds.
        /// </summary>
        private readonly long _armedAt;
        private bool _used;

        private SmokeLoginInput(long armedAt)
        {
            _armedAt = armedAt;
        }

        /// <summary>Armed on a smoke launch with --smoke-login, when attended or allowed outside an attended run.</summary>
        public static SmokeLoginInput ArmLoopback(string[] args, string env, bool allowOutsideAttended, bool attended, long nowMilliseconds) =>
            args.Contains(Argument) && RemoteControlLaunch.IsSmokeLaunch(args, env) && (attended || allowOutsideAttended)
                ? new SmokeLoginInput(nowMilliseconds)
                : null;

        /// <summary>True once, inside the window, until revoked.</summary>
        public bool TryConsume(long nowMilliseconds)
        {
            // Closed once 30000 ms have passed since arming. Armed at 1000, a call at 30999 is
            // allowed and one at 31000 is refused.
            if (_used || nowMilliseconds - _armedAt >= WindowMilliseconds)
                return false;
            _used = true;
            return true;
        }

        /// <summary>
        /// Marks the input used, so TryConsume never succeeds again.
        /// </summary>
        public void Revoke() => _used = true;
    }

    /// <summary>A login frame's username and password ("USER&lt;TAB&gt;PASSWORD", UTF-8).</summary>
    public sealed class SmokeLoginCredentials : IDisposable
    {
        public string Username { get; private set; }
        public string Password { get; private set; }

        /// <summary>Null when the frame is not a non-empty username and password.</summary>
        public static SmokeLoginCredentials Parse(byte[] frame, int count)
        {
            // Only the first count bytes are decoded.
            var text = Encoding.UTF8.GetString(frame, 0, count);
            var tab = text.IndexOf('\t');
            // Needs exactly one tab, neither first nor last, so both parts are non-empty. "a\tb"
            // parses; "\tb", "a\t" and "a\tb\tc" do not.
            if (tab <= 0 || tab == text.Length - 1 || text.IndexOf('\t', tab + 1) >= 0)
                return null;
            return new SmokeLoginCredentials { Username = text[..tab], Password = text[(tab + 1)..] };
        }

        public void Dispose()
        {
            // Drops the references to both strings.
            Username = null;
            Password = null;
        }
    }
}
