/*
 * Plays the host's part: one process holds a dedicated server and two players' clients, Bob (an
 * admin) and Cara, each with its own ZNet, ZDOMan, ZNetScene, ZoneSystem and Game over the same
 * ZDOs, each client joined to the server by a ZRpc pair, and the plugin on each. Lines
 * "Name: command" from standard input are typed into that player's console; the example prints
 * what the console printed, then every grave's owner id, network owner and position.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using ServerManager;
using UnityEngine;

/// <summary>
/// Bundles one machine's game singletons with its own plugin object; because the game types are
/// reached through static instance fields, each call into a host must first run Use so those
/// statics point at this host and not at the last one used.
/// </summary>
internal sealed class Host
{
    internal readonly ZNet Net;
    internal readonly ZDOMan Zdos;
    internal readonly ZNetScene Scene = new ZNetScene();
    internal readonly ZoneSystem Zone = new ZoneSystem { m_groundHeight = World.Ground };
    internal readonly Game Game = new Game();
    internal readonly Terminal Terminal = new Terminal();
    /// <summary>
    /// The plugin lives on this object, and SendMessage on it is the only way Update reaches the
    /// plugin each frame.
    /// </summary>
    internal readonly GameObject Plugin = new GameObject("ServerManager");

    internal Host(long session, bool server, World world)
    {
        // All hosts share one world uid, so switching ZNet.instance between hosts never changes
        // the uid that the static ServerEventRuntime.CheckWorld reads, and the command epoch stays
        // put.
        Net = new ZNet(server, World.WorldUid);
        // The session id is what ZDO.IsOwner compares a ZDO's owner with: 1 for the server, 2 for
        // Bob's client, 3 for Cara's.
        Zdos = new ZDOMan(session);
        // Registers the tombstone prefab under its name, so a lookup by that name finds it.
        Scene.m_prefabs.Add(world.Tomb.name, world.Tomb);
        Game.m_playerPrefab = world.PlayerPrefab;
        Use();
        // AddComponent runs the plugin's Awake at once, and Awake registers recallgraves in the
        // console command table that every Terminal shares; the second and third hosts replace
        // that same entry.
        Plugin.AddComponent<ServerManagerPlugin>();
    }

    internal void Use()
    {
        ZNet.instance = Net; ZDOMan.instance = Zdos; ZNetScene.instance = Scene;
        ZoneSystem.instance = Zone; Game.instance = Game;
    }

    internal void Frame()
    {
        Use();
        // A server pumps its own end of each peer's pair and a client pumps its end toward the
        // server, so handlers run here, after Use, and read this host's ZNet.instance.
        if (Net.IsServer()) foreach (ZNetPeer peer in Net.GetPeers()) peer.m_rpc.Pump();
        else Net.GetServerRPC().Pump();
        Plugin.SendMessage("Update");
    }
}

/// <summary>
/// Builds the whole scene: a server, two connected clients, the characters and five graves, with
/// every ZDO object shared by all three hosts.
/// </summary>
internal sealed class World
{
    internal const long WorldUid = 4242L;
    internal const float Ground = 10f;
    /// <summary>
    /// Player ids as stored under s_owner on graves; Dan has an id and a grave but no host or peer.
    /// </summary>
    internal const long BobId = 1001L, CaraId = 1002L, DanId = 1003L;
    internal readonly GameObject Tomb = new GameObject("Player_tombstone");
    internal readonly GameObject PlayerPrefab = new GameObject("Player");
    internal readonly Host Server, Bob, Cara;
    internal readonly List<ZDO> Graves = new List<ZDO>();
    readonly List<ZDO> _zdos = new List<ZDO>();

    internal World()
    {
        Tomb.AddComponent<TombStone>();
        Tomb.AddComponent<Container>();
        // Sets the player prefab's tombstone to the same object the scene registers by name.
        PlayerPrefab.AddComponent<Player>().m_tombstone = Tomb;
        Server = new Host(1L, true, this);
        Bob = Join("Bob", 2L, BobId, new Vector3(0f, Ground, 0f), 0f);
        Cara = Join("Cara", 3L, CaraId, new Vector3(50f, Ground + 1f, -20f), 90f);
        // Only Bob is admin: the server's end of Bob's pair reports "bob.local", and the admin
        // check looks up that host name.
        Server.Net.m_adminList.Add("bob.local");
        // Network owner 0 means no owner at all, so HasOwner is false for this grave.
        Grave(BobId, 0L, new Vector3(900f, 40f, -700f));
        // Owned by session 2, which is Bob's client.
        Grave(BobId, 2L, new Vector3(30f, 12f, 45f));
        // Loaded on the server: moving it must move its transform and rigidbody too.
        ZDO loaded = Grave(BobId, 1L, new Vector3(-60f, 8f, 20f));
        // This grave gets a live object only in the server's scene, with a transform, a falling
        // rigidbody and a container; the clients hold the ZDO alone.
        GameObject grave = new GameObject(Tomb.name);
        grave.AddComponent<ZNetView>().m_zdo = loaded;
        grave.AddComponent<TombStone>();
        grave.AddComponent<Container>();
        grave.AddComponent<Rigidbody>().linearVelocity = new Vector3(0f, -2f, 0f);
        grave.transform.position = loaded.GetPosition();
        Server.Scene.m_instances.Add(loaded, grave.GetComponent<ZNetView>());
        // Owned by session 3, Cara's client, and far from both players.
        Grave(CaraId, 3L, new Vector3(-10f, 9f, 300f));
        // Dan is offline and someone has his grave open.
        Grave(DanId, 0L, new Vector3(5f, 10f, 5f)).Set(ZDOVars.s_inUse, 1);
        // Every host holds the same ZDO objects.
        foreach (Host host in new[] { Server, Bob, Cara })
            foreach (ZDO zdo in _zdos) host.Zdos.m_objectsByID.Add(zdo.m_uid, zdo);
        // The first frame registers the plugin's handler and session bytes on every connection;
        // without it, a command typed before any frame would report that the client is not
        // connected.
        Frame();
    }

    Host Join(string name, long session, long playerId, Vector3 position, float yaw)
    {
        Host client = new Host(session, false, this);
        // The server's end of the pair, named by the client's address as the server sees it ("Bob"
        // gives "bob.local").
        ZRpc atServer = new ZRpc(null, name.ToLowerInvariant() + ".local");
        // Passing atServer links both ends to each other, so an Invoke on either end queues onto
        // the other.
        client.Net.m_serverRPC = new ZRpc(atServer, "server.local");
        ZDO character = Add(PlayerPrefab.name, position, session);
        character.Set(ZDOVars.s_playerID, playerId);
        character.SetRotation(Quaternion.Euler(0f, yaw, 0f));
        // The peer's uid equals the client's session, and its character id is what the recall
        // command uses to find the target.
        Server.Net.m_peers.Add(new ZNetPeer {
            m_rpc = atServer, m_uid = session, m_playerName = name, m_characterID = character.m_uid
        });
        return client;
    }

    ZDO Grave(long player, long networkOwner, Vector3 position)
    {
        ZDO grave = Add(Tomb.name, position, networkOwner);
        grave.Set(ZDOVars.s_owner, player);
        Graves.Add(grave);
        return grave;
    }

    ZDO Add(string prefab, Vector3 position, long networkOwner)
    {
        // Ids count up from 1 in creation order (Bob's character 1, Cara's 2, graves 3 to 7), so
        // no ZDO gets default(ZDOID), which IsValid treats as invalid.
        ZDO zdo = new ZDO(new ZDOID(1L, (uint)_zdos.Count + 1), prefab.GetStableHashCode(),
            position) { Persistent = true };
        zdo.SetOwner(networkOwner);
        _zdos.Add(zdo);
        return zdo;
    }

    internal void Frame()
    {
        Server.Frame(); Bob.Frame(); Cara.Frame();
        // Yields a millisecond per round, so the fifteen-second limit in Until passes in real
        // time.
        Thread.Sleep(1);
    }

    // Runs frames until done, or 15 s pass.
    internal void Until(Func<bool> done)
    {
        // The condition is checked before each round, so nothing runs when it already holds; after
        // 15 s it returns whether or not it holds.
        Stopwatch clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < 15.0) Frame();
    }

    internal List<string> Type(Host host, string command)
    {
        // Only lines added after this count are returned, and Until stops at the first new line,
        // so lines printed later show up with the next command; if nothing arrives within 15 s,
        // the list is empty.
        int before = host.Terminal.m_lines.Count;
        // The console command reads ZNet.instance while it runs, so it must be this host's.
        host.Use();
        host.Terminal.TryRunCommand(command);
        Until(() => host.Terminal.m_lines.Count > before);
        return host.Terminal.m_lines.GetRange(before, host.Terminal.m_lines.Count - before);
    }
}

internal static class Program
{
    static void Main()
    {
        World world = new World();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            int colon = line.IndexOf(':');
            // "Bob: recallgraves Cara" gives the name "Bob" and the command "recallgraves Cara"; a
            // line without a colon gives an empty name and is refused. Names match
            // case-sensitively.
            string name = colon < 0 ? "" : line.Substring(0, colon).Trim();
            Host host = name == "Bob" ? world.Bob : name == "Cara" ? world.Cara : null;
            if (host == null) { Console.WriteLine("Expected 'Bob: command' or 'Cara: command'."); continue; }
            Console.WriteLine("> " + line);
            foreach (string printed in world.Type(host, line.Substring(colon + 1).Trim()))
                Console.WriteLine(name + "'s console: " + printed);
            foreach (ZDO grave in world.Graves)
            {
                Vector3 p = grave.GetPosition();
                // Prints the owner id with 0 as the fallback, so a grave without s_owner shows as
                // owner 0.
                Console.WriteLine(string.Format("  grave of {0}: network owner {1}, at ({2:0.00}, {3:0.00}, {4:0.00})",
                    grave.GetLong(ZDOVars.s_owner, 0L), grave.GetOwner(), p.x, p.y, p.z));
            }
        }
    }
}
