/*
 * Lets an admin change a player's boss kill counts from the console, either adding kills or
 * setting them back to zero. Run parses the arguments on the machine where the command was typed.
 * A server or host resolves the target at once; a client instead sends a request RPC, and the
 * server checks admin rights before resolving the target. If the target is the host's own
 * character, the change is applied right there; otherwise the target's client applies it through
 * KillTracker and sends the new totals back in ResultRpc. The server turns those totals into a
 * reply and routes it to the requester by UID, either printing it or sending it as ReplyRpc. RPC
 * handlers are registered on each new connection, with one set on the server and another on
 * clients.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;

namespace ProgressivePowers
{
    /// <summary>
    /// Admin console commands for setting boss kill counts: `pp_givekills`, `pp_resetkills`.
    ///
    /// A console command goes to the server, where the admin list lives, and the server then asks the
    /// targeted player's client to change its character and report back. On the host or a server the
    /// command is handled directly.
    ///
    /// A player's character can only be changed while that player is online. The count must be between
    /// 1 and 1000.
    /// </summary>
    internal static class KillCommands
    {
        internal const string GiveName = "pp_givekills";
        internal const string ResetName = "pp_resetkills";

        /// <summary>
        /// The token that stands for every boss; NormalizeBoss returns this exact constant and
        /// Powers expands it to PowerDefinitions.All.
        /// </summary>
        private const string AllBosses = "all";
        /// <summary>
        /// Checked once in GiveCommand and again in OnGiveRequest, so the server does not rely on
        /// the range check the client ran.
        /// </summary>
        private const int MaxCount = 1000;

        /// <summary>
        /// Request RPCs and ResultRpc are handled by the server, GiveRpc and ResetRpc by the
        /// target's client, and ReplyRpc by the requester's client; the argument types must match
        /// the registrations in RegisterRpcs.
        /// </summary>
        private const string GiveRequestRpc = "BralaDex.ProgressivePowers.GiveKillsRequest";
        private const string GiveRpc = "BralaDex.ProgressivePowers.GiveKills";
        private const string ResetRequestRpc = "BralaDex.ProgressivePowers.ResetKillsRequest";
        private const string ResetRpc = "BralaDex.ProgressivePowers.ResetKills";
        private const string ResultRpc = "BralaDex.ProgressivePowers.GiveKillsResult";
        private const string ReplyRpc = "BralaDex.ProgressivePowers.GiveKillsReply";

        /// <summary>
        /// The terminal from the most recent Run; replies that arrive later by RPC print into it,
        /// or into Console.instance when it is null.
        /// </summary>
        private static Terminal output;

        /// <summary>
        /// Returns null after printing the reason, and callers invoke with ?. so nothing is sent in
        /// that case.
        /// </summary>
        private static ZRpc ServerRpc()
        {
            if (!ModCompatibility.IsModuleOnServer(ProgressivePowers.PluginGUID))
            {
                Print("The server is not running ProgressivePowers, so it cannot check that you are "
                    + "an admin. This command needs the mod on the server.");
                return null;
            }

            ZRpc rpc = ZNet.instance.GetServerRPC();
            if (rpc == null) Print("Not connected to a server.");
            return rpc;
        }

        // The admin check runs here on the server before anything is changed.
        private static void OnGiveRequest(ZRpc rpc, string boss, int count, string target)
        {
            ZNetPeer requester = AdminRequester(rpc, "give boss kills");
            // AdminRequester has already replied and logged when this is null.
            if (requester == null) return;

            boss = NormalizeBoss(boss);
            // Runs on values received over the network, so boss and count are validated again
            // here.
            if (boss == null || count < 1 || count > MaxCount)
            {
                rpc.Invoke(ReplyRpc, "Invalid boss or count.");
                return;
            }

            DispatchGive(requester.m_uid, requester.m_playerName, boss, count, target);
        }

        private static void OnResetRequest(ZRpc rpc, string boss, string target)
        {
            ZNetPeer requester = AdminRequester(rpc, "reset boss kills");
            if (requester == null) return;

            boss = NormalizeBoss(boss);
            if (boss == null)
            {
                rpc.Invoke(ReplyRpc, "Invalid boss.");
                return;
            }

            DispatchReset(requester.m_uid, requester.m_playerName, boss, target);
        }

        /// <summary>
        /// Returns the requesting peer only when its socket host name is on the server's admin
        /// list; an unknown connection yields null with no reply, and a non-admin gets a warning
        /// logged and a reply.
        /// </summary>
        private static ZNetPeer AdminRequester(ZRpc rpc, string action)
        {
            ZNetPeer requester = ZNet.instance.GetPeer(rpc);
            if (requester == null) return null;

            if (!ZNet.instance.IsAdmin(rpc.GetSocket().GetHostName()))
            {
                Jotunn.Logger.LogWarning(
                    $"{requester.m_playerName} tried to {action} but is not an admin.");
                rpc.Invoke(ReplyRpc, $"Only admins can {action}.");
                return null;
            }
            return requester;
        }

        // The requester is kept as a UID so the result can be routed back to them.
        private static void DispatchGive(long requester, string requesterName, string boss, int count, string target)
        {
            // On failure FindTarget has already replied to the requester, or the requester is
            // gone.
            if (!FindTarget(requester, requesterName, target, out ZNetPeer targetPeer, out string targetName)) return;
            Jotunn.Logger.LogInfo($"{requesterName} gave {targetName} {count} kill(s) of {Describe(boss)}.");

            // A null peer means the target is this machine's own player, so the change is applied
            // here; otherwise the target's client applies it and returns ResultRpc carrying the
            // requester UID.
            if (targetPeer == null) Reply(requester, Summarize(targetName, Give(boss, count)));
            else targetPeer.m_rpc.Invoke(GiveRpc, boss, count, requester);
        }

        private static void DispatchReset(long requester, string requesterName, string boss, string target)
        {
            if (!FindTarget(requester, requesterName, target, out ZNetPeer targetPeer, out string targetName)) return;
            Jotunn.Logger.LogInfo($"{requesterName} reset {targetName}'s kills of {Describe(boss)}.");

            if (targetPeer == null) Reply(requester, Summarize(targetName, Reset(boss)));
            else targetPeer.m_rpc.Invoke(ResetRpc, boss, requester);
        }

        // Blank means the requester. A name matches a joined peer by name, or the host, who is not a
        // peer on a hosted server. Anything else runs nothing and says why.
        private static bool FindTarget(long requester, string requesterName, string target,
            out ZNetPeer peer, out string targetName)
        {
            peer = null;
            // With a blank target these defaults make the requester the target.
            targetName = requesterName;

            if (string.IsNullOrEmpty(target))
            {
                // Peer stays null, so the change is applied locally; if a remote requester has
                // disconnected, this returns false without any reply.
                if (requester == ZNet.GetUID()) return true;           // host using the command itself

                peer = ZNet.instance.GetPeer(requester);
                return peer != null;
            }

            // Only ready peers count, and names compare case-insensitively: target "bob" with a
            // peer "Bob" and a host "BOB" gives total 2 and an ambiguity reply.
            List<ZNetPeer> matches = ZNet.instance.GetPeers()
                .Where(p => p.IsReady() && SameName(p.m_playerName, target)).ToList();

            // A dedicated server has no host character, so the host can only match on a hosted
            // game.
            bool matchesHost = !ZNet.instance.IsDedicated() && SameName(HostName(), target);
            int total = matches.Count + (matchesHost ? 1 : 0);

            if (total == 0)
            {
                Reply(requester, $"No player named '{target}' is online.");
                return false;
            }
            if (total > 1)
            {
                Reply(requester, $"More than one player online is named '{target}'.");
                return false;
            }

            peer = matchesHost ? null : matches[0];
            targetName = matchesHost ? HostName() : peer.m_playerName;
            return true;
        }

        /// <summary>
        /// Runs on the target's client; a null result from Give travels as "", which Summarize
        /// reports as no character loaded.
        /// </summary>
        private static void OnGive(ZRpc rpc, string boss, int count, long requester)
        {
            boss = NormalizeBoss(boss);
            if (boss == null) return;
            rpc.Invoke(ResultRpc, requester, Give(boss, count) ?? "");
        }

        private static void OnReset(ZRpc rpc, string boss, long requester)
        {
            boss = NormalizeBoss(boss);
            if (boss == null) return;
            rpc.Invoke(ResultRpc, requester, Reset(boss) ?? "");
        }

        private static void OnResult(ZRpc rpc, long requester, string totals)
        {
            // The target's name comes from the sending peer, not from the payload.
            ZNetPeer peer = ZNet.instance.GetPeer(rpc);
            if (peer == null) return;
            Reply(requester, Summarize(peer.m_playerName, totals));
        }

        private static void OnReply(ZRpc rpc, string message) => Print(message);

        // Returns the new totals, or null when there is no character loaded to change.
        private static string Give(string boss, int count)
        {
            // Without a local character nothing is recorded, and the caller receives null.
            Player player = Player.m_localPlayer;
            if (player == null) return null;

            BossPower[] powers = Powers(boss);
            foreach (BossPower power in powers) KillTracker.RecordKill(player, power, count);
            // Forced so the powers reflect the new counts right away.
            PassivePowerManager.Refresh(force: true);

            Localization loc = Localization.instance;
            string names = string.Join(", ", powers.Select(p => $"{loc.Localize(p.LocKey)} x{count}"));
            // The localized message's $1 placeholder is replaced with the list, for example "name
            // x3, other x3".
            player.Message(MessageHud.MessageType.Center, loc.Localize("$pp_kills_granted").Replace("$1", names));
            return Totals(powers);
        }

        private static string Reset(string boss)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return null;

            // Same steps as Give, except each selected boss is set to zero instead of increased.
            BossPower[] powers = Powers(boss);
            foreach (BossPower power in powers) KillTracker.ResetKills(player, power);
            PassivePowerManager.Refresh(force: true);

            Localization loc = Localization.instance;
            string names = string.Join(", ", powers.Select(p => loc.Localize(p.LocKey)));
            player.Message(MessageHud.MessageType.Center, loc.Localize("$pp_kills_reset").Replace("$1", names));
            return Totals(powers);
        }

        private static BossPower[] Powers(string boss) =>
            boss == AllBosses ? PowerDefinitions.All : new[] { PowerDefinitions.ByYamlName(boss) };

        private static string Totals(BossPower[] powers) =>
            string.Join(", ", powers.Select(p => $"{p.YamlName} x{KillTracker.Get(p.YamlName)}"));

        /// <summary>
        /// Empty or null totals mean the target had no local player.
        /// </summary>
        private static string Summarize(string name, string totals) =>
            !string.IsNullOrEmpty(totals)
                ? $"{name} now has {totals}."
                : $"{name} has no character loaded right now (dead or still loading), so nothing changed. Try again in a moment.";

        private static string Describe(string boss) => boss == AllBosses ? "every boss" : boss;

        private static void Reply(long requester, string message)
        {
            // The requester is this machine, either the host or a server acting for itself.
            if (requester == ZNet.GetUID())
            {
                Print(message);
                return;
            }

            // If the requester disconnected meanwhile, the message is dropped.
            ZNet.instance.GetPeer(requester)?.m_rpc.Invoke(ReplyRpc, message);
        }

        private static void Print(string message)
        {
            Terminal target = output != null ? output : Console.instance;
            if (target != null) target.AddString(message);
        }

        // Accepts a boss's YAML name in any case, and 'all' for every boss.
        private static string NormalizeBoss(string arg)
        {
            // Matching is case-insensitive but returns the canonical spelling, so later ==
            // comparisons and lookups see the stored name; an unknown or null argument yields
            // null.
            if (string.Equals(arg, AllBosses, System.StringComparison.OrdinalIgnoreCase)) return AllBosses;

            return PowerDefinitions.All
                .FirstOrDefault(p => string.Equals(p.YamlName, arg, System.StringComparison.OrdinalIgnoreCase))
                ?.YamlName;
        }

        /// <summary>
        /// The completion list: every boss's YAML name followed by "all".
        /// </summary>
        private static List<string> BossOptions() =>
            PowerDefinitions.All.Select(p => p.YamlName).Append(AllBosses).ToList();

        private static bool SameName(string a, string b) =>
            string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Yields "" when no game or profile exists, which no non-blank target can match.
        /// </summary>
        private static string HostName() => Game.instance?.GetPlayerProfile()?.GetName() ?? "";

        /// <summary>
        /// Parses the <c>pp_givekills</c> / <c>pp_resetkills</c> arguments and routes the command to the server.
        /// </summary>
        internal abstract class KillCommand : ConsoleCommand
        {
            public override bool IsNetwork => true;

            public override List<string> CommandOptionList() => BossOptions();

            public override void Run(string[] args, Terminal context)
            {
                // Stored so replies arriving later print in the terminal that ran the command.
                output = context;
                // Drops empty arguments left by repeated spaces.
                args = args.Where(a => a.Length > 0).ToArray();

                if (args.Length == 0)
                {
                    Print($"Usage: {Name} {Help}");
                    return;
                }

                string boss = NormalizeBoss(args[0]);
                if (boss == null)
                {
                    Print($"Unknown boss '{args[0]}'. Use one of: {string.Join(", ", BossOptions())}.");
                    return;
                }

                RunForBoss(boss, args.Skip(1).ToArray());
            }

            /// <summary>
            /// Receives the normalized boss and the arguments after it.
            /// </summary>
            protected abstract void RunForBoss(string boss, string[] rest);
        }

        internal sealed class GiveCommand : KillCommand
        {
            public override string Name => GiveName;

            public override string Help =>
                "<boss|all> [count] [player] - admin only: credits a player with boss kills. Count defaults to 1, player to yourself.";

            protected override void RunForBoss(string boss, string[] rest)
            {
                int count = 1;
                int consumed = 0;
                // The first remaining argument is the count only if it parses as an integer:
                // "eikthyr 3 Some Name" gives count 3 and target "Some Name", while "eikthyr Some
                // Name" gives count 1 and the same target.
                if (rest.Length > 0 && int.TryParse(rest[0], out int parsed)) { count = parsed; consumed = 1; }
                if (count < 1 || count > MaxCount) { Print($"Count must be between 1 and {MaxCount}."); return; }

                // Rejoins a multi-word player name with single spaces; an empty result targets the
                // requester.
                string target = string.Join(" ", rest.Skip(consumed));

                // A server or host dispatches directly under its own UID, and a client sends a
                // request, which is skipped when ServerRpc returns null.
                if (ZNet.instance.IsServer()) DispatchGive(ZNet.GetUID(), HostName(), boss, count, target);
                else ServerRpc()?.Invoke(GiveRequestRpc, boss, count, target);
            }
        }

        internal sealed class ResetCommand : KillCommand
        {
            public override string Name => ResetName;

            public override string Help =>
                "<boss|all> [player] - admin only: sets a player's boss kills back to zero. Player defaults to yourself.";

            protected override void RunForBoss(string boss, string[] rest)
            {
                // With no count to parse, every remaining argument is part of the player name.
                string target = string.Join(" ", rest);

                if (ZNet.instance.IsServer()) DispatchReset(ZNet.GetUID(), HostName(), boss, target);
                else ServerRpc()?.Invoke(ResetRequestRpc, boss, target);
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        internal static class RegisterRpcs
        {
            /// <summary>
            /// Runs after each new connection, so the handlers are registered on that peer's own
            /// RPC object.
            /// </summary>
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                // The server accepts requests and results from clients, and clients accept
                // commands and replies from the server.
                if (__instance.IsServer())
                {
                    peer.m_rpc.Register<string, int, string>(GiveRequestRpc, OnGiveRequest);
                    peer.m_rpc.Register<string, string>(ResetRequestRpc, OnResetRequest);
                    peer.m_rpc.Register<long, string>(ResultRpc, OnResult);
                }
                else
                {
                    peer.m_rpc.Register<string, int, long>(GiveRpc, OnGive);
                    peer.m_rpc.Register<string, long>(ResetRpc, OnReset);
                    peer.m_rpc.Register<string>(ReplyRpc, OnReply);
                }
            }
        }
    }
}
