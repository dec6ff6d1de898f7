using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;

namespace LostAndFound.Tests;

/// <summary>
/// Drives the example's peers the way a user types commands, in a fresh game folder, and keeps
/// every line the peers print.
/// </summary>
internal sealed class GameSession
{
    internal readonly string Folder;
    internal readonly List<string> Lines = new();
    readonly string save;
    Session session;

    internal GameSession(string config = null, string save = "save1", string folder = null)
    {
        Folder = folder ?? Directory.CreateTempSubdirectory("lost-and-found-").FullName;
        this.save = save;
        if (config != null)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
            File.WriteAllText(ConfigPath, config);
        }
        session = new Session(Folder, save, line => Lines.AddRange(line.Split('\n')));
    }

    internal string ConfigPath => Path.Combine(Folder, "BepInEx", "config", "fenvalio.lostandfound.cfg");

    /// <summary>
    /// Runs the commands and returns what was printed meanwhile.
    /// </summary>
    internal List<string> Run(params string[] commands)
    {
        int start = Lines.Count;
        foreach (var command in commands) session.Execute(command);
        return Lines.Skip(start).ToList();
    }

    /// <summary>
    /// The game folder's next run, as a user starting the example again with the same save.
    /// </summary>
    internal GameSession Restart() => new GameSession(save: save, folder: Folder);

    internal static string Line(List<string> lines, string part) => lines.SingleOrDefault(line => line.Contains(part));

    /// <summary>
    /// The item lines of "items [peer]", by item name.
    /// </summary>
    internal List<string> Items(int peer = 0) => Run("items " + peer).Where(line => line.Contains(": value=")).ToList();

    internal string Bin(int peer = 0) => Run("bin " + peer).Single(line => line.StartsWith("Bin object="));

    internal int Credits() => int.Parse(Run("credits").Single(line => line.StartsWith("Credits: $")).Substring("Credits: $".Length));
}
