/*
 * Tests of the grave recall through the example's world: the plugin on a server and two clients,
 * joined as the host joins them. Run one at a time, since the plugin's state is static.
 */
using System;
using ServerManager;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GraveRecallTests
{
    /// <summary>
    /// Expected tail of a finished report in which every matched grave moved; {0} is the moved
    /// count.
    /// </summary>
    const string AllMoved = "moved {0}, in use 0, skipped 0, unconfirmed 0.";

    [Fact]
    public void PlaceFillsRingsAndLanesAndUsesOnlyNearbyGround()
    {
        // With no zone system there is no ground height, so Place keeps the origin's height and
        // adds 0.35: 5 becomes 5.35.
        ZoneSystem.instance = null;
        Vector3 origin = new Vector3(10f, 5f, 0f), forward = new Vector3(1f, 0f, 0f);
        // Slot 0 lies 2.25 ahead on the centre lane: 10 + 2.25 = 12.25.
        AssertAt(12.25f, 5.35f, 0f, GraveRecallWorld.Place(origin, forward, 0));
        // Cross(up, forward) is -z here: lane -1 lies at +z.
        AssertAt(13.75f, 5.35f, 1.5f, GraveRecallWorld.Place(origin, forward, 2));
        // Slot 3 sits at the same 3.75 distance as slot 2, but on the opposite lane.
        AssertAt(13.75f, 5.35f, -1.5f, GraveRecallWorld.Place(origin, forward, 3));
        // Ground 2 above the origin is used, giving 7 + 0.35 = 7.35.
        ZoneSystem.instance = new ZoneSystem { m_groundHeight = 7f };
        AssertAt(12.25f, 7.35f, 0f, GraveRecallWorld.Place(origin, forward, 0));
        // Ground 2.5 above the origin is ignored and the origin height returns, so the cutoff for
        // nearby ground lies between 2 and 2.5.
        ZoneSystem.instance.m_groundHeight = 7.5f;
        AssertAt(12.25f, 5.35f, 0f, GraveRecallWorld.Place(origin, forward, 0));
    }

    [Fact]
    public void AdminMovesTheTargetsGravesToTheirSlots()
    {
        World world = new World();
        // Bob recalls his own graves; all three matched graves move.
        Assert.EndsWith(string.Format(AllMoved, 3), world.Type(world.Bob, "recallgraves Bob")[0]);
        // Peer 2 is Bob's; his character's position is the origin for the slots.
        ZDO bob = world.Bob.Zdos.GetZDO(world.Server.Net.GetPeer(2L).m_characterID);
        for (int slot = 0; slot < 3; ++slot)
        {
            // The expected slots use world forward, so this test relies on Place being given that
            // direction for Bob.
            Vector3 expected = GraveRecallWorld.Place(bob.GetPosition(), Vector3.forward, slot);
            AssertAt(expected.x, expected.y, expected.z, world.Graves[slot].GetPosition());
        }
        // The server claimed the grave that nobody owned, and moved the loaded instance along.
        Assert.Equal(1L, world.Graves[0].GetOwner());
        ZNetView loaded = world.Server.Scene.FindInstance(world.Graves[2]);
        // This is slot 2 from Bob's position: 3.75 along +z, and lane -1 at -x because Cross(up,
        // +z) is +x.
        AssertAt(-1.5f, 10.35f, 3.75f, loaded.transform.position);
        AssertAt(-1.5f, 10.35f, 3.75f, loaded.GetComponent<Rigidbody>().position);
        // The moved body must also be at rest, not just moved.
        Assert.Equal(0f, loaded.GetComponent<Rigidbody>().linearVelocity.sqrMagnitude);
    }

    [Fact]
    public void GraveOfAConnectedClientIsMovedByThatClient()
    {
        World world = new World();
        // Only the one grave that belongs to Cara is matched.
        Assert.EndsWith(string.Format(AllMoved, 1), world.Type(world.Bob, "recallgraves Cara")[0]);
        // Ownership stays with Cara's peer (3), because her client applied the move.
        Assert.Equal(3L, world.Graves[3].GetOwner());
        // Slot 0 lies 2.25 ahead of Cara.
        AssertAt(52.25f, 10.35f, -20f, world.Graves[3].GetPosition());
    }

    [Fact]
    public void CommandsAreRefused()
    {
        World world = new World();
        Assert.Equal("Only an admin may recall graves.",
            world.Type(world.Cara, "recallgraves Cara")[0]);
        Assert.Equal("The target player is unknown or offline.",
            world.Type(world.Bob, "recallgraves Dan")[0]);
        // An extra argument that is not usable gives usage, as does a missing target.
        Assert.StartsWith("Usage:", world.Type(world.Bob, "recallgraves Bob x")[0]);
        Assert.StartsWith("Usage:", world.Type(world.Bob, "recallgraves")[0]);
        // After all four refusals, Cara's grave is still at its starting place.
        AssertAt(-10f, 9f, 300f, world.Graves[3].GetPosition());
    }

    [Fact]
    public void RunEndsWhenTheTargetLeaves()
    {
        World world = new World();
        world.Bob.Use();
        // TryRunCommand starts the run without driving it to the end, so frames can be stepped by
        // hand.
        world.Bob.Terminal.TryRunCommand("recallgraves Cara");
        // Cara's client has moved the grave, but leaves before the server hears it.
        world.Frame();
        // Dropping Cara's peer after one frame leaves her move applied but never confirmed to the
        // server.
        world.Server.Net.m_peers.RemoveAll(peer => peer.m_playerName == "Cara");
        world.Until(() => world.Bob.Terminal.m_lines.Count > 0);
        Assert.Equal("Graves matched 1, moved 0, in use 0, skipped 0, unconfirmed 1. " +
            "The world, target or authorization changed. Inspect the graves before retrying.",
            world.Bob.Terminal.m_lines[0]);
    }

    [Fact]
    public void SecondCommandIsBusyAndGraveInUseIsCounted()
    {
        World world = new World();
        world.Bob.Use();
        // The first run is still pending when the second command arrives.
        world.Bob.Terminal.TryRunCommand("recallgraves Bob");
        Assert.Equal("Another grave recall is in progress.",
            world.Type(world.Bob, "recallgraves Bob 1003")[0]);
        world.Until(() => world.Bob.Terminal.m_lines.Count > 1);
        Assert.EndsWith(string.Format(AllMoved, 3), world.Bob.Terminal.m_lines[1]);
        // Once the first run finishes, grave 1003 is matched but counted as in use rather than
        // moved.
        Assert.Equal("Graves matched 1, moved 0, in use 1, skipped 0, unconfirmed 0.",
            world.Type(world.Bob, "recallgraves Bob 1003")[0]);
        // The grave in use keeps its position.
        AssertAt(5f, 10f, 5f, world.Graves[4].GetPosition());
    }

    [Fact]
    public void OwnerExchangeRefusesAnotherWorldAndIgnoresAWrongSession()
    {
        World world = new World();
        ZDO grave = world.Graves[3];
        world.Cara.Use();
        // Builds an encoded request: world uid, grave uid, owner id, target position and a
        // deadline 5 seconds ahead.
        string Request(long worldUid)
        {
            ZPackage payload = new ZPackage();
            payload.Write(worldUid);
            payload.Write(grave.m_uid);
            payload.Write(World.CaraId);
            payload.Write(new Vector3(1f, 10f, 1f));
            payload.Write(ZNet.instance.GetTimeSeconds() + 5.0);
            return Convert.ToBase64String(payload.GetArray());
        }
        Assert.Equal("grave_changed", GraveRecallWorld.Receive(Request(World.WorldUid + 1L), out _).Code);
        // A request for another world is refused without moving the grave.
        AssertAt(-10f, 9f, 300f, grave.GetPosition());
        Assert.Equal("grave_applied", GraveRecallWorld.Receive(Request(World.WorldUid), out _).Code);

        // Cara's answer is caught at the server, so that a copy with another session comes first.
        ZRpc atServer = world.Server.Net.GetPeer(3L).m_rpc;
        AdminPacket answer = null;
        // Registering on the server's RPC for Cara's peer intercepts her answer before the recall
        // sees it.
        atServer.Register(ServerManagerRuntime.RpcName, (rpc, package) => answer = AdminPacket.Read(package));
        world.Bob.Use();
        world.Bob.Terminal.TryRunCommand("recallgraves Cara");
        world.Until(() => answer != null);
        world.Server.Use();
        // A copy of the answer with a zeroed session of the same length, claiming the grave is in
        // use, is replayed first.
        Assert.True(GraveRecallWorld.Reply(atServer, new AdminPacket {
            RequestId = answer.RequestId, SessionId = new byte[answer.SessionId.Length],
            Arguments = new[] { "0", "grave_in_use", "" }
        }));
        Assert.True(GraveRecallWorld.Reply(atServer, answer));
        world.Until(() => world.Bob.Terminal.m_lines.Count > 0);
        // The report counts one move, so the copy with the wrong session changed nothing.
        Assert.EndsWith(string.Format(AllMoved, 1), world.Bob.Terminal.m_lines[0]);
    }

    /// <summary>
    /// Compares each component to 3 decimal places.
    /// </summary>
    static void AssertAt(float x, float y, float z, Vector3 actual)
    {
        Assert.Equal(x, actual.x, 3);
        Assert.Equal(y, actual.y, 3);
        Assert.Equal(z, actual.z, 3);
    }
}
