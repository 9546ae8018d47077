/*
 * Server commands and their results. RecallGraves checks who asks and for what, then hands the
 * recall to GraveRecallWorld with a guard that holds while the sender and the target stay.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace ServerManager.Commands
{
    internal sealed class ServerManagerCommandResult
    {
        internal readonly bool Success;
        internal readonly string Code, Message, Detail;
        internal readonly object Data;
        internal ServerManagerCommandResult(
            bool success, string code, string message, string detail, object data)
        {
            Success = success; Code = code; Message = message; Detail = detail; Data = data;
        }
    }

    internal static class ServerCommands
    {
        internal static ServerManagerCommandResult Failure(string code, string message)
        {
            // A failure carries an empty detail and no data.
            return new ServerManagerCommandResult(false, code, message, "", null);
        }

        /// <summary>
        /// Arguments: the target player's name, then the owner ids of the graves to bring; with
        /// none, the target's own player id.
        /// </summary>
        internal static Task<ServerManagerCommandResult> RecallGraves(ZRpc sender, string[] arguments)
        {
            ZNet net = ZNet.instance;
            // The admin check comes first, so a non-admin gets not_admin even when the arguments
            // are malformed.
            if (!IsConnectedAdmin(net, sender))
                return Task.FromResult(Failure("not_admin", "Only an admin may recall graves."));
            HashSet<long> owners = new HashSet<long>();
            bool valid = arguments.Length > 0;
            // Each owner id after the name must parse as an invariant-culture integer, and
            // duplicates collapse in the set. ["Cara", "1001", "x"] clears valid and gives the
            // usage message; the 0 added for a failed parse is never used.
            for (int i = 1; i < arguments.Length; ++i)
            {
                valid &= long.TryParse(arguments[i], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out long owner);
                owners.Add(owner);
            }
            if (!valid)
                return Task.FromResult(Failure(
                    "usage", "Usage: recallgraves <target player> [owner id ...]"));
            // The first peer whose name matches, ignoring case, is the target.
            ZNetPeer target = net.GetPeers().Find(peer => string.Equals(
                peer.m_playerName, arguments[0], StringComparison.OrdinalIgnoreCase));
            // A missing peer and a peer whose character ZDO is gone both end up as
            // target_unavailable.
            ZDO character = target == null ? null : ZDOMan.instance.GetZDO(target.m_characterID);
            if (character == null)
                return Task.FromResult(Failure(
                    "target_unavailable", "The target player is unknown or offline."));
            // With no ids given, the target's own player id is used: for Cara that is 1002.
            if (owners.Count == 0) owners.Add(character.GetLong(ZDOVars.s_playerID, 0L));
            // The guard holds only while ZNet.instance is still this net, the sender is still a
            // connected admin and the target is still among the peers.
            return GraveRecallWorld.Move(owners, character.GetPosition(), character.GetRotation(),
                () => ZNet.instance == net && IsConnectedAdmin(net, sender) &&
                    net.GetPeers().Contains(target));
        }

        static bool IsConnectedAdmin(ZNet net, ZRpc rpc)
        {
            // A sender counts only if it is one of the current peers' connections and its host
            // name is on the admin list.
            return net.GetPeers().Exists(peer => peer.m_rpc == rpc) &&
                net.IsAdmin(rpc.GetSocket().GetHostName());
        }
    }
}
