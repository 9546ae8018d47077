/*
 * Joins the plugin to the game's network: one ZRpc method carries AdminPackets between the server
 * and its clients. Each frame the handler is registered once on every connection, with fresh
 * random session bytes. The server runs recall commands and takes grave owners' replies; a client
 * moves the graves it is asked to, and prints the server's answers in the console that typed the
 * command.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ServerManager.Commands;

namespace ServerManager
{
    internal static class ServerManagerRuntime
    {
        internal const string RpcName = "ServerManager_AdminPacket";
        internal const string RecallAction = "recallgraves";
        static readonly RandomNumberGenerator _random = RandomNumberGenerator.Create();
        // Keyed weakly, so that a closed connection's session goes with it.
        static readonly ConditionalWeakTable<ZRpc, byte[]> _sessions =
            new ConditionalWeakTable<ZRpc, byte[]>();
        // Recall commands received by the server, answered once their tasks complete.
        static readonly List<(ZRpc Rpc, AdminPacket Request, Task<ServerManagerCommandResult> Task)>
            _recalls = new List<(ZRpc, AdminPacket, Task<ServerManagerCommandResult>)>();
        // On a client, the console that typed each recall command still unanswered.
        static readonly Dictionary<Guid, Terminal> _consoles = new Dictionary<Guid, Terminal>();

        internal static void Update()
        {
            ZNet net = ZNet.instance;
            if (net == null) return;
            if (!net.IsServer()) { Register(net.GetServerRPC()); return; }
            foreach (ZNetPeer peer in net.GetPeers()) Register(peer.m_rpc);
            // Checked here, on the game's thread: a continuation could run on any thread.
            for (int i = 0; i < _recalls.Count;)
            {
                var recall = _recalls[i];
                if (!recall.Task.IsCompleted) { ++i; continue; }
                _recalls.RemoveAt(i);
                ServerManagerPlugin.Log.LogInfo("Grave recall: " + recall.Task.Result.Message);
                Answer(recall.Rpc, recall.Request, recall.Task.Result, 0L);
            }
        }

        static void Register(ZRpc rpc)
        {
            if (rpc == null || _sessions.TryGetValue(rpc, out _)) return;
            byte[] session = new byte[16];
            _random.GetBytes(session);
            _sessions.Add(rpc, session);
            rpc.Register(RpcName, Handle);
        }

        internal static bool GravePeerSession(ZRpc rpc, out byte[] session)
        {
            return _sessions.TryGetValue(rpc, out session);
        }

        internal static bool SendGraveOwnerRequest(ZRpc rpc, Guid id, string body)
        {
            if (!GravePeerSession(rpc, out byte[] session)) return false;
            Send(rpc, new AdminPacket {
                RequestId = id, SessionId = session, Action = GraveRecallWorld.OwnerAction,
                Arguments = new[] { body }
            });
            return true;
        }

        /// <summary>
        /// The recallgraves console command: a client sends it to the server, and the answer is
        /// printed in this console.
        /// </summary>
        internal static void RecallCommand(Terminal.ConsoleEventArgs args)
        {
            ZRpc server = ZNet.instance?.GetServerRPC();
            if (server == null || !GravePeerSession(server, out byte[] session))
            {
                args.Context.AddString("Not connected to a server."); return;
            }
            string[] arguments = new string[args.Length - 1];
            for (int i = 1; i < args.Length; ++i) arguments[i - 1] = args[i];
            Guid id = Guid.NewGuid();
            _consoles[id] = args.Context;
            Send(server, new AdminPacket {
                RequestId = id, SessionId = session, Action = RecallAction, Arguments = arguments
            });
        }

        static void Handle(ZRpc rpc, ZPackage package)
        {
            AdminPacket packet = AdminPacket.Read(package);
            if (packet.Action == GraveRecallWorld.OwnerAction)
            {
                ServerManagerCommandResult result =
                    GraveRecallWorld.Receive(packet.Arguments[0], out long revision);
                Answer(rpc, packet, result, revision);
            }
            else if (packet.Action == RecallAction && ZNet.instance.IsServer())
                _recalls.Add((rpc, packet, ServerCommands.RecallGraves(rpc, packet.Arguments)));
            else if (packet.Action.Length == 0)
            {
                if (ZNet.instance.IsServer()) GraveRecallWorld.Reply(rpc, packet);
                else if (_consoles.TryGetValue(packet.RequestId, out Terminal console))
                {
                    _consoles.Remove(packet.RequestId);
                    console.AddString(packet.Arguments[2]);
                }
            }
        }

        // A reply carries the form that GraveRecallWorld.Reply reads: success, code and message.
        static void Answer(ZRpc rpc, AdminPacket request, ServerManagerCommandResult result,
            long revision)
        {
            Send(rpc, new AdminPacket {
                RequestId = request.RequestId, SessionId = request.SessionId,
                Arguments = new[] { result.Success ? "1" : "0", result.Code, result.Message },
                Revision = revision
            });
        }

        static void Send(ZRpc rpc, AdminPacket packet)
        {
            ZPackage package = new ZPackage();
            packet.Write(package);
            rpc.Invoke(RpcName, package);
        }
    }
}
