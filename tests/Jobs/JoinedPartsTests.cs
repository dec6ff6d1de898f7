/*
 * Tests for the program's joined parts, driven through the same GameSession commands as JobTests.
 * The bin's contents are written with the ship save on orbit, reloaded by Restart, which reopens
 * the same folder and save, and cleared when the crew is fired. A save entry that cannot be read
 * pauses recovery and must survive later saves. Deaths after departure or without a body are
 * collected at once, and a client's bin stays disabled while the ship lands.
 */
using System.IO;
using Xunit;
using static LostAndFound.Tests.GameSession;
using static LostAndFound.Tests.JobTests;

namespace LostAndFound.Tests;

/// <summary>
/// The four parts joined to the program: ship-save commit, late-death and bodiless collection,
/// and client landing.
/// </summary>
public class JoinedPartsTests
{
    [Fact]
    public void KeepTheBinsContents_CommittedWithTheShipSaveLoadedOnTheNextRunAndClearedWhenFired()
    {
        var game = Deployed();
        DieOutsideAndLeave(game, "flashlight", "shovel");
        // Reaching orbit is the point where the bin's two items are committed with the ship save.
        Assert.NotNull(Line(game.Run("orbit"), "Committed 2 Lost and Found items with ship inventory save."));
        var next = game.Restart();
        Assert.NotNull(Line(next.Lines, "[host] [Info   : Lost and Found] Loaded 2 Lost and Found items."));
        next.Run("fired");
        // Restart of the restarted session reads the save written after "fired", which must hold
        // no items.
        Assert.NotNull(Line(next.Restart().Lines, "Loaded 0 Lost and Found items."));
    }

    [Fact]
    public void KeepTheBinsContents_AnUnreadableSavePausesRecoveryAndIsNeverOverwritten()
    {
        var folder = Directory.CreateTempSubdirectory("lost-and-found-").FullName;
        var save = Path.Combine(folder, "save1.json");
        // The save holds one entry under the Lost and Found key that the loader cannot read.
        File.WriteAllText(save, "{\"LostAndFound.Items.v1\": [\"{}\"]}");
        var game = new GameSession(folder: folder);
        Assert.NotNull(Line(game.Lines, "Lost and Found save could not be loaded; recovery is paused to preserve it"));
        game.Run("join", "buy 1");
        DieOutsideAndLeave(game, "flashlight");
        // While recovery is paused, the departure collection is skipped rather than taking items.
        Assert.NotNull(Line(game.Lines, "Collection skipped: recovery save unavailable."));
        game.Run("orbit", "fired");
        // Even after orbit and fired, both of which write the save, the unreadable entry must
        // still be in the file. Line endings are normalised so the check does not depend on the
        // platform.
        Assert.Contains("\"LostAndFound.Items.v1\": [\n    \"{}\"\n  ]", File.ReadAllText(save).ReplaceLineEndings("\n"));
    }

    [Fact]
    public void CollectIntoTheBin_ADeathAfterDepartureIsCollectedAtOnce()
    {
        var game = Deployed();
        game.Run("give 1 flashlight", "land", "goto 1 outside", "leave");
        // Client 1 is still alive and outside when the ship leaves, so its death comes later and
        // is collected immediately.
        Assert.Contains("collected=1, queued=1;", Line(game.Run("kill 1"), "Collection [death after departure]"));
    }

    [Fact]
    public void CollectIntoTheBin_ADeathWithoutABodyIsCollectedAtOnce()
    {
        var game = Deployed();
        game.Run("give 1 flashlight", "give 1 shovel", "land", "goto 1 outside");
        // "nobody" kills client 1 without a body. Both carried items are collected at once instead
        // of waiting for departure.
        Assert.Contains("claims=2, collected=2, queued=2;", Line(game.Run("kill 1 nobody"), "Collection [bodiless death of client 1]"));
        // After collection, none of the items remain in the client's world list.
        Assert.Empty(game.Items(1));
    }

    [Fact]
    public void ShowTheBinsState_AClientsBinWaitsWhileItsShipLands()
    {
        var game = Deployed();
        game.Run("land");
        Assert.Contains("interactable=False", game.Bin(1));
        Assert.Contains("disabled=\"Wait until the ship stops moving\"", game.Bin(1));
        game.Run("wait 1");
        // One second after landing starts, the client's bin is usable again.
        Assert.Contains("interactable=True", game.Bin(1));
    }
}
