using System.Collections.Generic;

namespace Veldetro.Client
{
    public static class DeviceChoices
    {
        /// <summary>The place of the remembered device among the choices; the first choice (none) when it is not there.</summary>
        public static int SelectedIndex(List<string> deviceKeys, string current) => System.Math.Max(0, deviceKeys.IndexOf(current));
    }
}
