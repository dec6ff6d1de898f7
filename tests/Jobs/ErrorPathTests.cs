/*
 * Tests for the refusals and limits around the bin: emptying by a player who is too far, dead or
 * on a moving ship, repeated presses, fees the credits cannot cover, collection with recovery
 * disabled or no bin bought, and edge cases in death tracking. Each test builds a session through
 * JobTests' Deployed and DieOutsideAndLeave, types commands with Run and checks printed lines.
 * Line uses SingleOrDefault, so it gives null when nothing matches and throws when more than one
 * line matches.
 */
using System.Linq;
using Xunit;
using static LostAndFound.Tests.GameSession;
using static LostAndFound.Tests.JobTests;

namespace LostAndFound.Tests;

/// <summary>
/// The refusals and limits the jobs rest on.
/// </summary>
public class ErrorPathTests
{
    /// <summary>
    /// Leaves the bin holding client 1's collected gifts (a flashlight by default) with the ship
    /// back in orbit, so each test starts from a filled bin on a ship that has stopped moving.
    /// </summary>
    static GameSession WithContents(string config = null, params string[] gifts)
    {
        var game = Deployed(config);
        DieOutsideAndLeave(game, gifts.Length > 0 ? gifts : new[] { "flashlight" });
        game.Run("orbit");
        return game;
    }

    [Fact]
    public void EmptyTheBin_RefusesAPlayerTooFarAwayADeadPlayerAndAMovingShip()
    {
        var game = WithContents();
        // Client 1 has not gone to the bin yet, so its press is refused even though the refusal
        // reports it alive and aboard.
        Assert.NotNull(Line(game.Run("press 1"), "dead=False, inShip=True."));
        // Here the host stands at the bin but has been killed, so the same refusal reports
        // dead=True.
        Assert.NotNull(Line(game.Run("goto 0 bin", "kill 0", "press 0"), "Empty request rejected: invalid player, dead, outside ship, or beyond 3m. playerFound=True, dead=True"));
        // While the ship lands, client 1's press must not show up as a request on the host at all.
        Assert.DoesNotContain(game.Run("goto 1 bin", "land", "press 1"), line => line.Contains("Empty request from client 1"));
        // Checks the whole session, not just the last Run, so none of the three refused presses
        // emptied anything.
        Assert.DoesNotContain(game.Lines, line => line.Contains("Emptying Lost and Found"));
    }

    [Fact]
    public void EmptyTheBin_PressesWithinTwoSecondsCountOnce()
    {
        var game = WithContents();
        game.Run("goto 1 bin", "press 1", "press 1", "wait 1", "press 1");
        // Of the three presses, exactly two print an Emptying line, in this order: one finding 1
        // queued item and one finding 0. The Split takes the text after the last ": ".
        Assert.Equal(new[] { "1 queued items.", "0 queued items." },
            game.Lines.Where(line => line.Contains("Emptying Lost and Found: ")).Select(line => line.Split(": ")[^1]));
        // The client must play the wrong sound exactly once in the session, because Line throws if
        // it finds more than one match.
        Assert.NotNull(Line(game.Lines, "[client 1] ♪ Lost and Found wrong"));
    }

    [Fact]
    public void EmptyTheBin_KeepsWhatTheCreditsCannotPayFor()
    {
        // At a 50% fee with only 20 credits, only one of the two items can be paid for, so the
        // other stays in the bin.
        var game = WithContents("[Recovery]\nRecoveryFeePercent = 50\n", "flashlight", "shovel");
        var pressed = game.Run("credits 20", "goto 1 bin", "press 1");
        Assert.Contains("1 remaining (1 not affordable at 50% fee).", Line(pressed, "Lost and Found returned 1 items for 1"));
    }

    [Fact]
    public void CollectIntoTheBin_NothingIsCollectedWhenDisabledOrWithoutABin()
    {
        var disabled = Deployed("[Recovery]\nEnabled = false\n");
        Assert.Contains("model=none", disabled.Bin(0));
        DieOutsideAndLeave(disabled, "flashlight");
        var unowned = new GameSession();
        unowned.Run("join");
        DieOutsideAndLeave(unowned, "flashlight");
        // The unowned session only joins and never buys, so it has no bin. Neither session may log
        // any collection.
        Assert.DoesNotContain(disabled.Lines.Concat(unowned.Lines), line => line.Contains("Collection ["));
    }

    [Fact]
    public void TrackDeaths_RecentDropsOutsideTheShipCountButNotThoseInside()
    {
        var game = Deployed();
        // The flashlight is dropped before landing, so it stays inside the ship. The shovel is
        // dropped outside just before the death, so only it is tracked.
        game.Run("give 1 flashlight", "drop 1", "give 1 shovel", "land", "goto 1 outside", "drop 1", "kill 1");
        Assert.NotNull(Line(game.Lines, "Death confirmed for client 1: tracking 1 items"));
        game.Run("leave");
        // Item lines start with an id, then a space, then "Name:". Splitting this way keeps only
        // the name. Only the in-ship flashlight remains in the host's list once the ship leaves.
        Assert.Equal(new[] { "Flashlight" }, game.Items().Select(item => item.Split(' ', 2)[1].Split(':')[0]));
    }

    [Fact]
    public void TrackDeaths_ClaimsOutliveRevivalButNotANewMission()
    {
        var game = Deployed();
        game.Run("give 1 flashlight", "land", "kill 1", "orbit");
        // Orbiting after the death does not clear the claim. Landing for a new mission does, and
        // that claim had never been collected into the bin.
        Assert.NotNull(Line(game.Run("land"), "New mission: clearing 1 old death-drop claims; 0 items remain saved in the bin."));
        // With the claim cleared, leaving collects nothing.
        Assert.Contains("claims=0, collected=0,", Line(game.Run("leave"), "Collection [ship departure]"));
    }
}
