/*
 * Handles an admin console command that credits boss kills to a player, locally or across the
 * network. On the server or in single player, Run calls Dispatch directly; on a client it sends a
 * request RPC, and the server's OnRequest checks admin status and the arguments before calling
 * Dispatch. Dispatch resolves the recipient by case-insensitive name among ready peers and the
 * host, then either applies the kills here through Apply or sends a grant RPC to the recipient's
 * client. That client applies the kills and returns its totals, which the server turns into a
 * reply printed in the requester's console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Utils;

namespace ProgressivePowers
{
    // Admin command for giving boss kills. The client forwards the request to the server,
    // which checks admin status, finds the named player and has that player's client apply the kills.
    internal static class KillGrants
    {
        internal const string CommandName = "pp_givekills";
        private const string AllBosses = "all";
        /// <summary>
        /// The limit is checked in Run and again in OnRequest, because the server receives whatever
        /// count a client sends.
        /// </summary>
        private const int MaxCount = 1000;

        /// <summary>
        /// Each side registers handlers under these exact strings in RegisterGrantRpcs, so sender
        /// and receiver must use identical names.
        /// </summary>
        private const string RequestRpc = "BralaDex.ProgressivePowers.GiveKillsRequest";
        private const string GrantRpc = "BralaDex.ProgressivePowers.GiveKills";
        private const string ResultRpc = "BralaDex.ProgressivePowers.GiveKillsResult";
        private const string ReplyRpc = "BralaDex.ProgressivePowers.GiveKillsReply";

        // Where replies are printed. Falls back to Console.instance.
        private static Terminal output;

        internal sealed class Command : ConsoleCommand
        {
            public override string Name => CommandName;
            public override string Help => "<boss|all> [count] [player] - admin only: credits a player with boss kills. Count defaults to 1, player to yourself.";
            public override bool IsNetwork => true;

            public override List<string> CommandOptionList() => BossOptions();

            /// <summary>
            /// Parses the boss, an optional count and an optional player name, then either
            /// dispatches on the server or forwards the request to it.
            /// </summary>
            public override void Run(string[] args, Terminal context)
            {
                output = context;
                // Don't count a blank as an argument.
                args = args.Where(a => a.Length > 0).ToArray();
                if (args.Length == 0)
                {
                    Print("Usage: " + CommandName + " " + Help);
                    return;
                }

                string boss = NormalizeBoss(args[0]);
                if (boss == null)
                {
                    Print("Unknown boss '" + args[0] + "'. Use one of: " + string.Join(", ", BossOptions()) + ".");
                    return;
                }

                int count = 1;
                int i = 1;
                // A second argument that is not an integer starts the player name and the count
                // stays 1: "all 5 Big Bob" gives count 5 and target "Big Bob", while "all Bob"
                // gives count 1 and target "Bob".
                if (args.Length > 1 && int.TryParse(args[1], out int parsed))
                {
                    count = parsed;
                    i = 2;
                }
                // This also rejects zero and negative numbers that int.TryParse accepts.
                if (count < 1 || count > MaxCount)
                {
                    Print($"Count must be between 1 and {MaxCount}.");
                    return;
                }
                // The player may contain spaces, so take the rest of the line as one name.
                string target = string.Join(" ", args.Skip(i));

                if (ZNet.instance.IsServer()) // single player and dedicated
                {
                    // On the server the requester is this machine's own UID, so Reply prints
                    // locally instead of sending an RPC.
                    Dispatch(ZNet.GetUID(), HostName(), boss, count, target);
                    return;
                }
                // Without the mod on the server, nothing would handle the request RPC and the
                // command would get no answer.
                if (!ModCompatibility.IsModuleOnServer(ProgressivePowers.PluginGUID))
                {
                    Print("The server is not running ProgressivePowers, so it cannot check that you are an admin. Giving kills needs the mod on the server.");
                    return;
                }
                ZRpc rpc = ZNet.instance.GetServerRPC();
                if (rpc == null)
                {
                    Print("Not connected to a server.");
                    return;
                }
                rpc.Invoke(RequestRpc, boss, count, target);
            }
        }

        // Registered per peer, so the handler's identity is the sender.
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        internal static class RegisterGrantRpcs
        {
            /// <summary>
            /// The server registers request and result handlers for every connecting peer; a client
            /// registers grant and reply handlers on its connection to the server.
            /// </summary>
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                if (__instance.IsServer())
                {
                    peer.m_rpc.Register<string, int, string>(RequestRpc, OnRequest);
                    peer.m_rpc.Register<long, string>(ResultRpc, OnResult);
                }
                else
                {
                    peer.m_rpc.Register<string, int, long>(GrantRpc, OnGrant);
                    peer.m_rpc.Register<string>(ReplyRpc, OnReply);
                }
            }
        }

        // SERVER.
        private static void OnRequest(ZRpc rpc, string boss, int count, string target)
        {
            // The requester is found from the connection itself, not from anything in the message.
            ZNetPeer requester = ZNet.instance.GetPeer(rpc);
            if (requester == null)
                return;

            // Admin status is checked against the socket's host name, and a refusal is logged and
            // sent back to the requester.
            if (!ZNet.instance.IsAdmin(rpc.GetSocket().GetHostName()))
            {
                Logger.LogWarning(requester.m_playerName + " tried to give boss kills but is not an admin.");
                rpc.Invoke(ReplyRpc, "Only admins can give boss kills.");
                return;
            }

            // The boss string arrives straight from the client, so it is mapped to its canonical
            // name again here.
            boss = NormalizeBoss(boss);
            if (boss == null || count < 1 || count > MaxCount)
            {
                rpc.Invoke(ReplyRpc, "Invalid boss or count.");
                return;
            }

            Dispatch(requester.m_uid, requester.m_playerName, boss, count, target);
        }

        // SERVER ONLY.
        private static void Dispatch(long requester, string requesterName, string boss, int count, string target)
        {
            // Targeted grants go to the peer holding that character; a null recipient
            // means the kills are applied locally.
            ZNetPeer recipient = null;
            string recipientName;
            if (string.IsNullOrEmpty(target))
            {
                recipientName = requesterName;
                // When the host asks for itself, recipient stays null and the kills are applied on
                // this machine; for a remote requester whose peer has disconnected, the grant ends
                // with no reply.
                if (requester != ZNet.GetUID())
                {
                    recipient = ZNet.instance.GetPeer(requester);
                    if (recipient == null)
                        return;
                }
            }
            else
            {
                // Only ready peers count, and names compare ignoring case, so "Bob" and "bob" both
                // online give two matches and the grant is refused as ambiguous.
                var matches = ZNet.instance.GetPeers().Where(p => p.IsReady() && SameName(p.m_playerName, target)).ToList();
                // On a dedicated server there is no local character, so the host is never a
                // candidate there.
                bool isHost = !ZNet.instance.IsDedicated() && SameName(HostName(), target);
                int found = matches.Count + (isHost ? 1 : 0);
                if (found == 0)
                {
                    Reply(requester, $"No player named '{target}' is online.");
                    return;
                }
                if (found > 1)
                {
                    Reply(requester, $"More than one player online is named '{target}'.");
                    return;
                }
                if (isHost)
                {
                    recipientName = HostName();
                }
                else
                {
                    recipient = matches[0];
                    recipientName = recipient.m_playerName;
                }
            }

            // Logged once the recipient is resolved, before the kills are actually applied.
            Logger.LogInfo($"{requesterName} gave {recipientName} {count} kill(s) of {(boss == AllBosses ? "every boss" : boss)}.");

            // A null recipient means the character is on this machine, so Apply runs now and its
            // totals are summarized for the requester.
            if (recipient == null)
            {
                Reply(requester, Summarize(recipientName, Apply(boss, count)));
                return;
            }

            // The recipient reports its totals back as a result.
            recipient.m_rpc.Invoke(GrantRpc, boss, count, requester);
        }

        // CLIENT.
        private static void OnGrant(ZRpc rpc, string boss, int count, long requester)
        {
            // An unrecognised boss is dropped with no result, so the requester gets no reply in
            // that case.
            boss = NormalizeBoss(boss);
            if (boss == null)
                return;
            // An RPC string argument cannot be null here, so a missing character is sent as an
            // empty string, which Summarize treats like null.
            rpc.Invoke(ResultRpc, requester, Apply(boss, count) ?? "");
        }

        // SERVER.
        private static void OnResult(ZRpc rpc, long requester, string totals)
        {
            // The recipient's name comes from its connection, and the requester UID carried
            // through the grant decides who sees the summary.
            ZNetPeer target = ZNet.instance.GetPeer(rpc);
            if (target != null)
                Reply(requester, Summarize(target.m_playerName, totals));
        }

        // CLIENT.
        private static void OnReply(ZRpc rpc, string message)
        {
            Print(message);
        }

        // ---------------------------------------------------------------
        // Client side of a grant
        // ---------------------------------------------------------------

        // Records the kills through KillTracker, refreshes the passive powers and
        // notifies the player.
        //
        // Returns the recipient's kill totals so the grant can be confirmed back to the
        // person who sent it, or null if no character is loaded.
        private static string Apply(string boss, int count)
        {
            var player = Player.m_localPlayer;
            if (player == null)
                return null;

            // "all" expands to every power definition; otherwise the single definition matching
            // the normalized YAML name is used.
            var targets = boss == AllBosses ? PowerDefinitions.All : new[] { PowerDefinitions.ByYamlName(boss) };
            foreach (var p in targets)
                KillTracker.RecordKill(player, p, count);
            // Runs after every kill has been recorded so the refreshed powers see the new counts.
            PassivePowerManager.Refresh(true);

            var loc = Localization.instance;
            // The on-screen message shows the amount granted per boss, while the returned string
            // shows each boss's value from KillTracker.Get after recording.
            string granted = string.Join(", ", targets.Select(p => string.Format("{0} x{1}", loc.Localize(p.LocKey), count)));
            player.Message(MessageHud.MessageType.Center, loc.Localize("$pp_kills_granted").Replace("$1", granted));
            return string.Join(", ", targets.Select(p => string.Format("{0} x{1}", p.YamlName, KillTracker.Get(p.YamlName))));
        }

        // ---------------------------------------------------------------
        // Feedback and helpers
        // ---------------------------------------------------------------

        private static string Summarize(string name, string totals)
        {
            // Both null (local apply) and empty (remote apply) mean no character was loaded.
            return totals == null || totals == ""
                ? $"{name} has no character loaded right now (dead or still loading), so nothing was given. Try again in a moment."
                : $"{name} now has {totals}.";
        }

        private static void Reply(long requester, string message)
        {
            // A requester equal to this machine's UID issued the command here; otherwise the
            // message goes to that peer if it is still connected.
            if (requester == ZNet.GetUID())
                Print(message);
            else
                ZNet.instance.GetPeer(requester)?.m_rpc.Invoke(ReplyRpc, message);
        }

        private static void Print(string message)
        {
            // output is null until Run has been called on this machine, as on a server answering
            // only remote requests.
            Terminal target = output != null ? output : Console.instance;
            if (target != null)
                target.AddString(message);
        }

        // Returns the boss's YAML name, "all" for every boss, or null if unknown.
        private static string NormalizeBoss(string arg)
        {
            // "all" is checked before the definitions, and a match returns the definition's own
            // casing so later comparisons are exact.
            if (string.Equals(arg, AllBosses, StringComparison.OrdinalIgnoreCase))
                return AllBosses;
            return PowerDefinitions.All.FirstOrDefault(p => string.Equals(p.YamlName, arg, StringComparison.OrdinalIgnoreCase))?.YamlName;
        }

        private static List<string> BossOptions()
        {
            // The same list feeds autocomplete and the unknown-boss message, with "all" last.
            return PowerDefinitions.All.Select(p => p.YamlName).Append(AllBosses).ToList();
        }

        private static bool SameName(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static string HostName()
        {
            // Returns an empty string when there is no game or profile, which no non-empty target
            // can match.
            return Game.instance?.GetPlayerProfile()?.GetName() ?? "";
        }
    }
}
