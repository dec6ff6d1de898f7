// Stand-in for Easy Save (ES3): each save file is one JSON object of keys and values, kept under
// the game folder, so saved values persist from one run to the next.
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

public static class ES3
{
    static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

    static string PathOf(string filePath) => Path.Combine(BepInEx.Paths.GameRootPath, filePath + ".json");

    static JsonObject Read(string filePath)
    {
        var path = PathOf(filePath);
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)).AsObject() : new JsonObject();
    }

    public static void Save<T>(string key, T value, string filePath)
    {
        var file = Read(filePath);
        file[key] = JsonSerializer.SerializeToNode(value, options);
        File.WriteAllText(PathOf(filePath), file.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// A missing file or key gives the default; a value that cannot be read as T throws.
    /// </summary>
    public static T Load<T>(string key, string filePath, T defaultValue)
    {
        var file = Read(filePath);
        return file.TryGetPropertyValue(key, out var node) ? node.Deserialize<T>(options) : defaultValue;
    }
}
