// Plays the game's part: each peer (the host and each client) is one game instance in its own
// AssemblyLoadContext, with its own stand-ins and plug-ins; peers talk only through frames handed
// on here, and one frame loop steps them all.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace Example;

public sealed class Session
{
    public const float FrameTime = 1f / 30f;
    static readonly string[] playerCommands = { "drop", "grab", "goto", "kill", "press" };
    static readonly string[] peerCommands = { "store", "items", "bin", "disconnect" };

    /// <summary>
    /// Loads the stand-ins, the plug-in and this assembly anew; everything else (the framework,
    /// Harmony) is shared with the default context.
    /// </summary>
    sealed class PeerContext : AssemblyLoadContext
    {
        readonly string folder = Path.GetDirectoryName(typeof(Session).Assembly.Location);

        protected override Assembly Load(AssemblyName name) =>
            name.Name is "Stubs" or "LostAndFound" or "Example" ? LoadFromAssemblyPath(Path.Combine(folder, name.Name + ".dll")) : null;
    }

    sealed class Peer
    {
        public Action<ulong, byte[]> Receive;
        public Action<float> Step;
        public Func<string[], string> Run;
    }

    readonly SortedDictionary<ulong, Peer> peers = new SortedDictionary<ulong, Peer>();
    readonly string folder, save;
    readonly Action<string> output;
    ulong nextClient = 1;

    public Session(string gameFolder, string saveName, Action<string> output)
    {
        folder = gameFolder; save = saveName; this.output = output;
        Start(0);
        RunFrames(1f);
    }

    void Start(ulong id)
    {
        var peer = peers[id] = new Peer();
        Action<ulong, byte[]> send = (target, frame) => { if (peers.TryGetValue(target, out var to)) to.Receive(id, frame); };
        var entry = new PeerContext().LoadFromAssemblyPath(typeof(Session).Assembly.Location).GetType(typeof(PeerGame).FullName).GetMethod(nameof(PeerGame.Start));
        var parts = (Delegate[])entry.Invoke(null, new object[] { id, folder, save, output, send });
        peer.Receive = (Action<ulong, byte[]>)parts[0];
        peer.Step = (Action<float>)parts[1];
        peer.Run = (Func<string[], string>)parts[2];
    }

    void RunFrames(float seconds)
    {
        for (int frame = 0; frame < Math.Round(seconds / FrameTime); frame++)
            foreach (var peer in peers.Values.ToArray()) peer.Step(FrameTime);
    }

    /// <summary>
    /// Runs one command line, then about one second of frames; false once the user quits.
    /// Commands naming a player run on that player's own peer, the rest on the host unless a
    /// peer is given.
    /// </summary>
    public bool Execute(string line)
    {
        output("> " + line);
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        float seconds = 1f;
        switch (words[0])
        {
            case "quit": return false;
            case "join": Start(nextClient++); break;
            case "wait": seconds = float.Parse(words[1], CultureInfo.InvariantCulture); break;
            default:
                ulong id = playerCommands.Contains(words[0]) || peerCommands.Contains(words[0]) || words[0] == "buy"
                    ? words.Length > 1 && ulong.TryParse(words[1], out var given) ? given : 0 : 0;
                if (!peers.TryGetValue(id, out var peer)) { output($"There is no peer {id}."); return true; }
                try { output(peer.Run(words)); }
                catch (Exception error) { output("Could not run that: " + (error.InnerException ?? error).Message); }
                if (words[0] == "disconnect" && id != 0) peers.Remove(id);
                break;
        }
        RunFrames(seconds);
        return true;
    }
}
