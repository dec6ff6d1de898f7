/*
 * One test per job of the example, each typing commands into a GameSession and checking the
 * printed lines, the config file or the credits. Deployed and DieOutsideAndLeave are shared with
 * the other job test classes. The usual order is: join, buy the bin, give client 1 items, land, go
 * outside, die, leave, orbit. That order is what triggers collection on departure and lets a
 * player empty the bin afterwards.
 */
using System.IO;
using System.Linq;
using Xunit;
using static LostAndFound.Tests.GameSession;

namespace LostAndFound.Tests;

/// <summary>
/// One test a job, each driving the example's host and client with commands.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Client 1 joins and buys the bin, which later tests expect to find built on both peers.
    /// </summary>
    internal static GameSession Deployed(string config = null)
    {
        var game = new GameSession(config);
        game.Run("join", "buy 1");
        return game;
    }

    /// <summary>
    /// Client 1 dies outside with what it was given, and the ship leaves.
    /// </summary>
    internal static void DieOutsideAndLeave(GameSession game, params string[] gifts)
    {
        // A gift may carry extra arguments after the item name, such as a charge ("flashlight
        // 0.6") or a value ("shotgun 70"). These pass through unchanged.
        game.Run(gifts.Select(gift => "give 1 " + gift).ToArray());
        // The order matters: client 1 must be dead outside when the ship leaves for the departure
        // collection to claim its items.
        game.Run("land", "goto 1 outside", "kill 1", "leave");
    }

    [Fact]
    public void LoadAndConfigure_BindsClampedSettingsDropsTheLegacyEntryAndRegistersTheBin()
    {
        // A fee of 80 must come back as 50 and a price of 5000 as 1000. These are the same
        // ceilings DispenserSnapshot's decoder enforces. The legacy SecondsBetweenUses entry must
        // be removed from the file.
        var game = new GameSession("[Recovery]\nSecondsBetweenUses = 5\nRecoveryFeePercent = 80\n\n[Store]\nBinPrice = 5000\n");
        var config = File.ReadAllText(game.ConfigPath);
        foreach (var entry in new[] { "Enabled = true", "RecoveryFeePercent = 50", "RecoverWeapons = true", "BinPrice = 1000" })
            Assert.Contains(entry, config);
        Assert.DoesNotContain("SecondsBetweenUses", config);
        Assert.Contains($"hash={Furniture.StablePrefabHash("fenvalio.lostandfound.Furniture.v2")}.", Line(game.Lines, "Registered Lost and Found network prefab"));
        Assert.Contains("Lost and Found: $1000", game.Run("store"));
    }

    [Fact]
    public void SellTheBin_ClientsShowAndPayTheHostsPrice()
    {
        var game = new GameSession("[Store]\nBinPrice = 300\n");
        // The file changes after the host has loaded it. The client's store must show the host's
        // loaded 300, and the purchase must be charged at 300 rather than the 500 now in the file.
        File.WriteAllText(game.ConfigPath, "[Store]\nBinPrice = 500\n");
        game.Run("join");
        Assert.Contains("Lost and Found: $300", game.Run("store 1"));
        game.Run("buy 1");
        Assert.Equal(700, game.Credits());
    }

    [Fact]
    public void DeployAndPlaceTheBin_HostCentresItAndEveryPeerBuildsItsModelUntilStored()
    {
        var game = Deployed();
        foreach (var peer in new[] { 0, 1 })
            Assert.Contains("model=built interactable=True", game.Bin(peer));
        // The client's bin position is printed with two decimals, as Vector3.ToString formats it.
        Assert.EndsWith("position=(3.30, 0.70, -14.10)", game.Bin(1));
        // Waiting 2 seconds after stowing and unstowing gives the peers time to remove or rebuild
        // the model.
        game.Run("stow", "wait 2");
        Assert.Contains("model=none", game.Bin(0));
        Assert.Contains("model=none", game.Bin(1));
        game.Run("unstow", "wait 2");
        Assert.Contains("model=built", game.Bin(1));
    }

    [Fact]
    public void Handshake_ClientGreetsTheHostAndFollowsItsSnapshots()
    {
        var game = new GameSession("[Recovery]\nRecoveryFeePercent = 20\n");
        var joined = game.Run("join");
        // The host logs the client's acknowledgement and the client logs the host's handshake.
        // Available is still False because no bin has been bought yet.
        Assert.NotNull(Line(joined, "[host] [Info   : Lost and Found] Client 1 acknowledged Lost and Found protocol 6."));
        Assert.NotNull(Line(joined, "[client 1] [Info   : Lost and Found] Received Lost and Found host handshake: available=False"));
        game.Run("buy 1");
        DieOutsideAndLeave(game, "flashlight");
        // The client's tip shows the fee computed from the host's 20% setting.
        Assert.Contains("Recovery fee: $5\"", game.Bin(1));
    }

    [Fact]
    public void Handshake_AClientJoiningLaterGetsTheStateOfReturnedItems()
    {
        var game = new GameSession();
        // Everything happens on the host before anyone joins. A client joining afterwards must
        // still see the returned flashlight with its 0.30 charge, inside the ship.
        game.Run("buy", "give 0 flashlight 0.3", "land", "goto 0 outside", "kill 0", "leave", "orbit", "goto 0 bin", "press 0", "join");
        Assert.Contains(game.Items(1), item => item.Contains("Flashlight: value=0 charge=0.30") && item.Contains("inShip=True"));
    }

    [Fact]
    public void TrackDeaths_ClaimsWhatTheDeadCarriedButNotWhatTheLivingPickUp()
    {
        var game = Deployed();
        game.Run("give 1 flashlight", "give 1 shovel", "land", "goto 1 outside", "goto 0 outside", "kill 1");
        Assert.NotNull(Line(game.Lines, "Death confirmed for client 1: tracking 2 items"));
        Assert.NotNull(Line(game.Lines, "Applied death report for client 1: 2 validated items."));
        // The first space-separated token of an item line is its id, which the grab command takes.
        var shovel = game.Items().Single(item => item.Contains("Shovel")).Split(' ')[0];
        game.Run("grab 0 " + shovel);
        // The host, still alive, picked up the shovel, so only the flashlight stays claimed and
        // collected, and the shovel stays with the host.
        Assert.Contains("claims=1, collected=1,", Line(game.Run("leave"), "Collection [ship departure]"));
        Assert.Contains("holder=Player 0", game.Items().Single(item => item.Contains("Shovel")));
    }

    [Fact]
    public void CollectIntoTheBin_TakesEligibleGearWithTheBagsContentsFirst()
    {
        var game = Deployed("[Recovery]\nRecoverWeapons = false\n");
        game.Run("give 1 belt", "give 1 flashlight bag");
        DieOutsideAndLeave(game, "spray", "gold", "knife");
        // Client 1 dies with five items: the belt, the flashlight inside the bag, spray, gold and
        // knife. Three are collected and two are excluded by the rules.
        Assert.Contains("claims=5, collected=3, queued=3; skipped missing=0, held=0, excluded=2, blockedBag=0.", Line(game.Lines, "Collection [ship departure]"));
        // The two excluded items are the only ones left in the client's item list, in this order.
        Assert.Equal(new[] { "Gold bar", "Kitchen knife" }, game.Items(1).Select(item => item.Split(' ', 2)[1].Split(':')[0]));
    }

    [Fact]
    public void EmptyTheBin_ReturnsItemsWithTheirStateChargesTheFeeAndPlaysOnEveryPeer()
    {
        var game = Deployed("[Recovery]\nRecoveryFeePercent = 50\n");
        DieOutsideAndLeave(game, "flashlight 0.6", "shotgun 70");
        game.Run("orbit", "goto 1 bin");
        int credits = game.Credits();
        var pressed = game.Run("press 1");
        Assert.Contains("lid=78", game.Bin(1));
        Assert.NotNull(Line(pressed, "Lost and Found returned 2 items for 48 credits; 0 remaining."));
        Assert.Equal(credits - 48, game.Credits());
        Assert.NotNull(Line(pressed, "[host] ♪ Lost and Found ding"));
        Assert.NotNull(Line(pressed, "[client 1] ♪ Lost and Found ding"));
        var items = game.Items(1);
        // Returned items keep their state: the flashlight keeps its 0.60 charge, and the shotgun
        // keeps its value and data.
        Assert.Contains(items, item => item.Contains("Flashlight: value=0 charge=0.60") && item.Contains("inShip=True"));
        Assert.Contains(items, item => item.Contains("Shotgun: value=70 charge=- data=2 inShip=True"));
    }

    [Fact]
    public void ShowTheBinsState_LampBlinksWithContentsAndTheTipShowsShortfallAndShipMotion()
    {
        var game = Deployed("[Recovery]\nRecoveryFeePercent = 50\n");
        DieOutsideAndLeave(game, "flashlight");
        game.Run("orbit", "credits 5");
        // Six samples 0.25 s apart span 1.5 s. Since the lamp is lit only in the first half of
        // each second, both lit and dark samples must appear.
        var lamps = Enumerable.Range(0, 6).Select(_ => game.Run("wait 0.25", "bin 1").Single(line => line.StartsWith("Bin")).Contains("lamp=lit")).ToArray();
        Assert.Contains(true, lamps);
        Assert.Contains(false, lamps);
        // With only 5 credits, the tip shows both the 13 fee and the shortfall.
        Assert.Contains("Recovery fee: $13 (you have $5)", game.Bin(1));
        game.Run("land");
        Assert.Contains("interactable=False", game.Bin(0));
        Assert.Contains("disabled=\"Wait until the ship stops moving\"", game.Bin(0));
    }
}
