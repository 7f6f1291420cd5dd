// Stand-ins for the editor and the job system (not Unity's code): the asset database works on
// folders under the working directory and writes an asset's public fields as JSON.
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEditor
{
    public static class AssetDatabase
    {
        public static bool IsValidFolder(string path) => Directory.Exists(path);

        public static string CreateFolder(string parentFolder, string newFolderName)
        {
            Directory.CreateDirectory(Path.Combine(parentFolder, newFolderName));
            return System.Guid.NewGuid().ToString("N");
        }

        public static void CreateAsset(UnityEngine.Object asset, string path)
        {
            var fields = asset.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                .ToDictionary(f => f.Name, f => f.GetValue(asset));
            File.WriteAllText(path, JsonSerializer.Serialize(fields, new JsonSerializerOptions { IncludeFields = true, IgnoreReadOnlyProperties = true, WriteIndented = true }));
        }

        public static void SaveAssets() { }
        public static void Refresh() { }
    }
}

namespace Unity.Jobs.LowLevel.Unsafe
{
    public static class JobsUtility
    {
        public static int JobWorkerCount { get; set; } = System.Environment.ProcessorCount - 1;
    }
}
