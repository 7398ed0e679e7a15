using System.IO;
using Example;
using Xunit;
using static Tests.TwoGames;

namespace Tests.CombatStats;

/// <summary>Two example processes, a host and a client on 127.0.0.1, in one shared fight.</summary>
public sealed class TwoGamesTests
{
    [Fact]
    public void TheClientsMeterAndWindowShowBothPlayersOfAFightTheHostRecorded()
    {
        var port = FreePort();
        using var host = new GameProcess("--host", port, "Hosting the world");
        using var client = new GameProcess("--join", port, "Ann (player 7) is here");
        host.Until("Bob (player 8) is here", 0);

        Assert.Contains("health 60 -> 40", host.Run("hit Boar 20"));
        client.Run("wait 0.5");
        Assert.Contains("health 40 -> 25", client.Run("hit Boar 15"));
        Assert.Contains("health 100 -> 95", client.Run("attack Boar 5"));
        var meter = client.Show("43%");
        Assert.Contains("Ann\n  20\n", meter);
        Assert.Contains("Bob\n  15\n", meter);
        client.Run("key F11");
        var window = client.Show("[43%]");
        Assert.Contains("[Ann]\n  [20]\n", window);
        Assert.Contains("[Bob]\n  [15]\n", window);
        client.Run("click Damage taken");
        Assert.Contains("[Bob]\n  [5]\n", client.Show("[100%]"));

        Assert.Equal(0, client.Quit());
        host.Until("Bob left.", 0);
        Assert.Equal(0, host.Quit());
        Assert.DoesNotContain("Exception", host.Output + client.Output);
        Assert.True(File.Exists(Path.Combine(client.Folder, "combat-stats-state", $"world-{World.WorldId}-player-8.dat")));
    }

    [Fact]
    public void AJoiningGameThatLosesItsHostLeavesTheWorldWithItsHistorySaved()
    {
        var port = FreePort();
        using var host = new GameProcess("--host", port, "Hosting the world");
        using var client = new GameProcess("--join", port, "Ann (player 7) is here");
        client.Run("hit Wolf 10");
        client.Show("Wolf | Active");

        Assert.Equal(0, host.Quit());
        Assert.Contains("The host is gone", client.Until("Left the world.", 0));
        Assert.True(File.Exists(Path.Combine(client.Folder, "combat-stats-state", $"world-{World.WorldId}-player-8.dat")));
        Assert.DoesNotContain("Exception", client.Output);
    }
}
