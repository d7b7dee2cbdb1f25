/*
 * Runs three end-to-end scenarios in which a listening host and one or two connecting clients
 * exchange console lines, and each step waits for an expected piece of output text. Every test
 * builds fresh folders and picks a free port. It starts the host and waits for its hosting message
 * before any client connects, then waits for join or connect messages before sending commands. The
 * scenarios cover admin-gated kill grants, which kills are credited to in-range players, and
 * server settings that clients receive but cannot override locally.
 */
using System.IO;
using Xunit;

namespace ProgressivePowers.Tests;

/// <summary>A hosted world and its clients, each a host process in a folder of its own.</summary>
public class MultiplayerTests
{
    [Fact]
    public void RemoteGrantGoesThroughTheServersAdminCheck()
    {
        string hostFolder = Host.NewFolder();
        // The admin list is written before the host starts, so Ann, launched with the matching
        // --id, counts as admin and Bob does not.
        File.WriteAllText(Path.Combine(hostFolder, "adminlist.txt"), "ann-id\n");
        int port = Peer.FreePort();
        using Peer host = new Peer(hostFolder, "--name", "Host", "--listen", port.ToString());
        // Clients are created only after this wait, so they always connect to a host that is
        // already listening.
        host.WaitFor("hosts a world");
        using Peer bob = new Peer(Host.NewFolder(), "--name", "Bob", "--connect", "127.0.0.1:" + port);
        using Peer ann = new Peer(Host.NewFolder(), "--name", "Ann", "--id", "ann-id", "--connect", "127.0.0.1:" + port);
        // Both joins are awaited so the later commands cannot race the connections.
        host.WaitFor("Bob joined.");
        host.WaitFor("Ann joined.");

        bob.Send("pp_givekills Eikthyr");
        bob.WaitFor("Only admins can give boss kills.");
        // Ann names Bob as the target, so Ann sees the confirmation and Bob gets the center
        // message.
        ann.Send("pp_givekills Eikthyr 2 Bob");
        ann.WaitFor("Bob now has Eikthyr x2.");
        bob.WaitFor("[Center] Boss kills granted: Eikthyr x2");
        ann.Send("pp_resetkills all Bob");
        bob.WaitFor("[Center] Boss kills reset: Eikthyr, The Elder");
        // The trailing comma shows the listing goes on past The Elder, so the reset covered more
        // bosses than the two that are checked.
        ann.WaitFor("Bob now has Eikthyr x0, TheElder x0,");
    }

    [Fact]
    public void BossKillIsBroadcastToEveryPlayerInRange()
    {
        int port = Peer.FreePort();
        using Peer host = new Peer(Host.NewFolder(), "--name", "Host", "--listen", port.ToString());
        host.WaitFor("hosts a world");
        using Peer bob = new Peer(Host.NewFolder(), "--name", "Bob", "--connect", "127.0.0.1:" + port);
        host.WaitFor("Bob joined.");
        bob.WaitFor("Connected to the server.");

        bob.Send("kill Eikthyr");
        host.WaitFor("Recorded Eikthyr kill #1.");
        // This second kill carries the extra argument 500, and the test expects no second credit
        // to show up for Bob.
        bob.Send("kill Eikthyr 500");
        // The grant serves as a marker: once Bob sees it, the earlier kills have been handled, and
        // the returned text can be checked for what must be absent.
        host.Send("pp_givekills TheElder 1 Bob");
        string seen = bob.WaitFor("Boss kills granted: The Elder x1");

        Assert.Contains("Recorded Eikthyr kill #1.", seen);
        Assert.DoesNotContain("kill #2", seen);
    }

    [Fact]
    public void ServerSettingsReachClientsAndAClientsOwnEditIsRefused()
    {
        string hostFolder = Host.NewFolder(), bobFolder = Host.NewFolder();
        Host.Settings(hostFolder, "[General]", "Max Attuned Powers = 3");
        int port = Peer.FreePort();
        using Peer host = new Peer(hostFolder, "--name", "Host", "--listen", port.ToString());
        host.WaitFor("hosts a world");
        using Peer bob = new Peer(bobFolder, "--name", "Bob", "--connect", "127.0.0.1:" + port);
        bob.WaitFor("Connected to the server.");

        string levels = Path.Combine(hostFolder, "BepInEx", "config", "ProgressivePowers", "Levels.yaml");
        // The host's file is edited while the host runs, raising the Elder count for level 2 from
        // 1 to 6. The 3-second wait gives the reload time to reach Bob.
        File.WriteAllText(levels, File.ReadAllText(levels).Replace("  2: { TheElder: 1 }", "  2: { TheElder: 6 }"));
        bob.Send("wait 3");
        bob.Send("hover GP_Eikthyr");
        bob.WaitFor("(needs Eikthyr x1, The Elder x6)");

        File.WriteAllText(Path.Combine(bobFolder, "BepInEx", "config", "ProgressivePowers", "Levels.yaml"), "Eikthyr:\n  2: { TheElder: 2 }\n");
        bob.WaitFor("Levels.yaml changed, but this is a client - the server's copy stays in force.");
        bob.Send("hover GP_Eikthyr");
        // The usage line marks the end of the hover output, so the absence of x2 shows Bob's local
        // file had no effect.
        bob.Send("pp_givekills");
        Assert.DoesNotContain("The Elder x2", bob.WaitFor("Usage: pp_givekills"));

        // A client's own .cfg edit keeps the server's admin-only settings.
        string cfg = Path.Combine(bobFolder, "BepInEx", "config", "BralaDex.ProgressivePowers.cfg");
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Power Display Mode = Compact", "Power Display Mode = Icons"));
        // The first wait gives the changed .cfg time to reload before the power is used and
        // hovered.
        foreach (string line in new[] { "wait 3", "use GP_Eikthyr", "wait 1.5", "hover GP_Eikthyr" }) bob.Send(line);
        bob.WaitFor("Attuned\n[<color=yellow><b>E</b></color>] Release");
    }
}
