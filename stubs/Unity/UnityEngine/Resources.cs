// Stand-in for Unity's UnityEngine.Resources: the files under the player's Resources folder (beside the
// program), by path without extension. UXML documents load as VisualTreeAssets.
using System.IO;
using System.Xml.Linq;
using UnityEngine.UIElements;

namespace UnityEngine
{
    public static class Resources
    {
        public static string Root { get; } = Path.Combine(System.AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object
        {
            string file = Path.Combine(Root, path + ".uxml");
            if (typeof(T) != typeof(VisualTreeAsset) || !File.Exists(file)) return null;
            return new VisualTreeAsset(XElement.Load(file)) { name = Path.GetFileName(path) } as T;
        }
    }
}
