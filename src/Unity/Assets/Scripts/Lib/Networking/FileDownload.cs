using System.IO;
using UnityEngine;

namespace Lib.Networking
{
    /// <summary>Saves downloaded files where the musician finds them: the app's Downloads folder.</summary>
    public static class FileDownload
    {
        public static string Folder => Path.Combine(Application.persistentDataPath, "Downloads");

        /// <summary>The desktop player can write files.</summary>
        public static bool CanSaveBytes => true;

        public static bool SaveBytes(string fileName, byte[] bytes, string mimeType)
        {
            if (bytes == null || bytes.Length == 0) return false;
            Directory.CreateDirectory(Folder);
            File.WriteAllBytes(Path.Combine(Folder, fileName), bytes);
            return true;
        }
    }
}
