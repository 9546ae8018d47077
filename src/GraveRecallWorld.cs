/*
 * Moves a set of players' tombstones from anywhere in the server's world to spots in front of a
 * target, and reports the result through a task. Move checks the request and stores a single
 * active Run; each Tick call then checks the run is still valid, scans the world in short time
 * slices, and moves up to 16 graves per call. Graves owned by this server or by no connected peer
 * are moved here through Apply; graves owned by another peer are sent to that peer, which runs
 * Receive, and the peer's answer arrives through Reply. Finish, reached by completion, timeout,
 * error or Clear, builds the summary and resolves the task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using ServerManager.Commands;
using ServerManager.Events;
using UnityEngine;

namespace ServerManager
{
    internal static class GraveRecallWorld
    {
        internal const string OwnerAction = "_sm_grave_move_v1";
        /// <summary>
        /// Per-peer confirmation window; Dispatch shortens it to whatever remains of the
        /// OperationSeconds budget.
        /// </summary>
        const int RemoteSeconds = 8;
        const int OperationSeconds = 12;
        /// <summary>
        /// Only one run exists at a time; Move refuses while this is set, and Finish clears it
        /// before resolving the task.
        /// </summary>
        static Run _active;
        sealed class Run
        {
            internal HashSet<long> Owners;
            internal Func<bool> Guard;
            internal string PrefabName;
            internal int PrefabHash;
            internal Vector3 Origin, Forward;
            /// <summary>
            /// World, Network and Epoch are captured when the run is created so Tick can end the
            /// run if the world or session is replaced during it.
            /// </summary>
            internal readonly ZDOMan World = ZDOMan.instance;
            internal readonly ZNet Network = ZNet.instance;
            internal readonly long Epoch = ServerEventRuntime.CommandWorldEpoch;
            internal readonly long Deadline =
                Stopwatch.GetTimestamp() + OperationSeconds * Stopwatch.Frequency;
            /// <summary>
            /// Page is a reusable buffer for one scan step, Seen stops a grave found on several
            /// pages from being added twice, and Graves holds matches in the order slots are given
            /// out.
            /// </summary>
            internal readonly List<ZDO> Page = new List<ZDO>();
            internal readonly HashSet<ZDOID> Seen = new HashSet<ZDOID>();
            internal readonly List<ZDOID> Graves = new List<ZDOID>();
            internal readonly Dictionary<Guid, Remote> Pending =
                new Dictionary<Guid, Remote>();
            /// <summary>
            /// RunContinuationsAsynchronously keeps callers' continuations from running inside
            /// Finish, which is called from Tick and Reply.
            /// </summary>
            internal readonly TaskCompletionSource<ServerManagerCommandResult> Completion =
                new TaskCompletionSource<ServerManagerCommandResult>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            internal bool Scanned;
            /// <summary>
            /// Sector is the scan cursor and Next is the next index into Graves; Moved, Busy,
            /// Skipped and Unconfirmed are the counts Finish reports.
            /// </summary>
            internal int Sector, Next, Moved, Busy, Skipped, Unconfirmed;
        }
        sealed class Remote
        {
            internal ZRpc Rpc;
            internal byte[] Session;
            internal ZDOID Id;
            internal long Profile, Deadline;
            internal Vector3 Destination;
            internal bool Acknowledged;
            /// <summary>
            /// Revision is the data revision the peer reported after applying the move; Tick waits
            /// for the local copy to reach it.
            /// </summary>
            internal long Revision;
        }

        internal static Task<ServerManagerCommandResult> Move(
            HashSet<long> owners,
            Vector3 position,
            Quaternion rotation,
            Func<bool> stillAuthorizedAndTargetOnline)
        {
            // A second request fails immediately and does not queue.
            if (_active != null)
                return Task.FromResult(
                    ServerCommands.Failure("busy", "Another grave recall is in progress."));
            // Owner id 0 is rejected because Matches treats 0 as "no owner", so a 0 in the set
            // would match unowned graves.
            if (owners == null || owners.Count == 0 || owners.Contains(0L) ||
                !Finite(position) || ZNet.instance == null ||
                !ZNet.instance.IsServer() || ZDOMan.instance == null ||
                ZNetScene.instance == null ||
                !stillAuthorizedAndTargetOnline())
                return Task.FromResult(ServerCommands.Failure(
                    "target_unavailable", "The target or server world is unavailable."));
            GameObject prefab = GetPlayerGravePrefab();
            if (prefab == null)
                return Task.FromResult(ServerCommands.Failure(
                    "grave_prefab_unavailable", "The player tombstone prefab is unavailable."));
            // Only the horizontal part of the facing is used; a target looking straight up or down
            // leaves almost nothing after y is zeroed, so the request fails.
            Vector3 forward = rotation * Vector3.forward;
            forward.y = 0f;
            if (!Finite(forward) || forward.sqrMagnitude < 0.001f)
                return Task.FromResult(ServerCommands.Failure(
                    "target_unavailable", "The target has no usable facing direction."));
            Run run = new Run {
                Owners = new HashSet<long>(owners), Origin = position,
                Forward = forward.normalized, Guard = stillAuthorizedAndTargetOnline,
                PrefabName = prefab.name,
                PrefabHash = StringExtensionMethods.GetStableHashCode(prefab.name)
            };
            // No work happens here; the task stays pending until Tick or Clear calls Finish.
            _active = run;
            return run.Completion.Task;
        }

        internal static void Tick()
        {
            Run run = _active;
            if (run == null) return;
            try
            {
                // Checked on every call, before the timeout, so a changed world or lost
                // authorization ends the run even in the middle of a scan.
                if (run.Epoch != ServerEventRuntime.CommandWorldEpoch ||
                    run.Network != ZNet.instance || run.World != ZDOMan.instance ||
                    ZNetScene.instance == null || !run.Guard())
                {
                    Finish(run, "The world, target or authorization changed."); return;
                }
                if (Stopwatch.GetTimestamp() >= run.Deadline)
                {
                    Finish(run, "The command time limit was reached."); return;
                }
                if (!run.Scanned)
                {
                    // Frequency / 500 gives about 2 ms of scanning per call; Math.Max keeps at
                    // least one tick on a low-resolution timer.
                    long slice =
                        Stopwatch.GetTimestamp() + Math.Max(1L, Stopwatch.Frequency / 500L);
                    // The loop always runs at least once, so each call moves the scan forward even
                    // when the slice is already used up.
                    do
                    {
                        run.Page.Clear();
                        run.Scanned = run.World.GetAllZDOsWithPrefabIterative(
                            run.PrefabName, run.Page, ref run.Sector);
                        foreach (ZDO zdo in run.Page)
                            if (Matches(zdo, run.PrefabHash, run.Owners) &&
                                run.Seen.Add(zdo.m_uid))
                                run.Graves.Add(zdo.m_uid);
                    } while (!run.Scanned && Stopwatch.GetTimestamp() < slice);
                    run.Page.Clear();
                    // Nothing is moved until the whole world is scanned; sorting then fixes the
                    // order in which slots are given to graves.
                    if (!run.Scanned) return;
                    run.Graves.Sort();
                }
                // A peer's acknowledgement alone is not enough: the grave counts as moved only
                // after the local copy shows the owner unchanged, a revision at least as new as
                // the one the peer reported, and the new position.
                if (run.Pending.Count > 0)
                {
                    List<Guid> finished = new List<Guid>();
                    long now = Stopwatch.GetTimestamp();
                    foreach (KeyValuePair<Guid, Remote> pair in run.Pending)
                    {
                        Remote remote = pair.Value;
                        ZDO zdo = run.World.GetZDO(remote.Id);
                        if (remote.Acknowledged && Matches(zdo, run.PrefabHash, remote.Profile) &&
                            zdo.DataRevision >= (uint)remote.Revision &&
                            AtDestination(zdo, remote.Destination))
                        {
                            // Marks the grave's sector dirty so the server sends the confirmed
                            // position on to other clients.
                            run.World.SetDirtySector(zdo);
                            ++run.Moved;
                        }
                        else if (now > remote.Deadline)
                            ++run.Unconfirmed;
                        else continue;
                        finished.Add(pair.Key);
                    }
                    // Removal is deferred because the dictionary cannot be changed while it is
                    // being enumerated.
                    foreach (Guid id in finished) run.Pending.Remove(id);
                }
                // At most 16 dispatches per call and 32 outstanding peer requests; Next moves
                // forward before Dispatch, so a slot that throws is counted once and never
                // retried.
                for (int i = 0; i < 16 && run.Pending.Count < 32 &&
                       run.Next < run.Graves.Count; ++i)
                {
                    int slot = run.Next++;
                    try { Dispatch(run, slot); }
                    catch (Exception e) when (!IntegrityCanonical.IsFatal(e))
                    {
                        ++run.Unconfirmed;
                        ServerManagerPlugin.Log.LogWarning(
                            "Grave recall could not confirm a move (" +
                            e.GetType().Name + ").");
                    }
                }
                // Completion requires every slot to have been dispatched and every peer request to
                // have been resolved.
                if (run.Next == run.Graves.Count && run.Pending.Count == 0)
                    Finish(run);
            }
            catch (Exception e) when (!IntegrityCanonical.IsFatal(e))
            {
                Finish(run, "The world scan or move could not continue (" +
                    e.GetType().Name + ").");
            }
        }

        /// <summary>
        /// Set form used while scanning and dispatching; it accepts any requested owner and rejects
        /// graves that are not persistent.
        /// </summary>
        static bool Matches(ZDO zdo, int hash, HashSet<long> owners)
        {
            return zdo != null && zdo.IsValid() && zdo.Persistent &&
                zdo.GetPrefab() == hash && owners.Contains(zdo.GetLong(ZDOVars.s_owner, 0L));
        }
        /// <summary>
        /// Single-owner form used for confirmation; an owner of 0 never matches.
        /// </summary>
        static bool Matches(ZDO zdo, int hash, long owner)
        {
            return zdo != null && zdo.IsValid() && zdo.Persistent &&
                zdo.GetPrefab() == hash && owner != 0L &&
                zdo.GetLong(ZDOVars.s_owner, 0L) == owner;
        }

        static void Dispatch(Run run, int slot)
        {
            ZDO zdo = run.World.GetZDO(run.Graves[slot]);
            // The grave is checked again because it may have changed or disappeared since the
            // scan.
            if (!Matches(zdo, run.PrefabHash, run.Owners))
            {
                ++run.Skipped; return;
            }
            long owner = zdo.GetLong(ZDOVars.s_owner, 0L);
            // The slot number, not the count of graves moved, picks the position, so skipped
            // graves leave gaps in the layout.
            Vector3 dest = Place(run.Origin, run.Forward, slot);
            if (!Finite(dest)) { ++run.Skipped; return; }
            long peerId = zdo.GetOwner();
            // A grave whose network owner is this server, nobody, or a peer that is no longer
            // connected is moved here.
            ZNetPeer peer = peerId == 0L || zdo.IsOwner()
                ? null : run.Network.GetPeer(peerId);
            if (peer == null)
            {
                string local = Apply(zdo, dest, true);
                if (local == "grave_applied") ++run.Moved;
                else if (local == "grave_in_use") ++run.Busy;
                else ++run.Skipped;
                return;
            }
            ZRpc rpc = peer.m_rpc;
            byte[] session;
            if (rpc == null ||
                !ServerManagerRuntime.GravePeerSession(rpc, out session))
            { ++run.Skipped; return; }
            ZPackage payload = new ZPackage();
            payload.Write(run.Network.GetWorldUID());
            payload.Write(zdo.m_uid);
            payload.Write(owner);
            payload.Write(dest);
            long started = Stopwatch.GetTimestamp();
            // The peer gets at most RemoteSeconds, cut short by the run deadline; with under one
            // second left the grave is skipped, not sent.
            long limit = Math.Min(run.Deadline,
                started + (RemoteSeconds * Stopwatch.Frequency));
            if (limit - started < Stopwatch.Frequency)
            { ++run.Skipped; return; }
            // The deadline is sent as network time in seconds, since the peer cannot use this
            // server's Stopwatch timestamps.
            payload.Write(run.Network.GetTimeSeconds() +
                (double)(limit - started) / Stopwatch.Frequency);
            Guid id = Guid.NewGuid();
            Remote remote = new Remote {
                Id = zdo.m_uid, Profile = owner, Destination = dest, Rpc = rpc,
                Session = session, Deadline = limit
            };
            // The request is added to Pending only after a successful send; a failed send counts
            // as unconfirmed.
            if (!ServerManagerRuntime.SendGraveOwnerRequest(
                    rpc, id, Convert.ToBase64String(payload.GetArray())))
            { ++run.Unconfirmed; return; }
            run.Pending.Add(id, remote);
        }

        /// <summary>
        /// Slots fill square rings: ring r = floor(sqrt(slot)) holds slots r² to r²+2r, placed at
        /// lanes 0, -1, 1, -2, 2 ... across the ring. Example: slot 0 lands 2.25 ahead; slot 2 is
        /// ring 1, local 1, lane -1, so 3.75 ahead and 1.5 to the side opposite Cross(up, forward);
        /// slot 3 is lane 1 on the other side.
        /// </summary>
        internal static Vector3 Place(Vector3 position, Vector3 forward, int slot)
        {
            int ring = (int)Math.Sqrt(slot), local = slot - ring * ring;
            int lane = (local & 1) == 0 ? local / 2 : -((local + 1) / 2);
            Vector3 dest = position + forward * (2.25f + ring * 1.5f) +
                Vector3.Cross(Vector3.up, forward) * (lane * 1.5f);
            // The ground height is used only when found and within 2 units of the target's height,
            // so a cliff or cave roof does not pull the grave far up or down.
            if (ZoneSystem.instance != null &&
                ZoneSystem.instance.FindFloor(dest, out float floor) &&
                Finite(floor) && Math.Abs(floor - position.y) <= 2f)
                dest.y = floor;
            // Lifted 0.35 above the chosen height.
            return dest + Vector3.up * 0.35f;
        }

        static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        static bool Finite(Vector3 v)
        {
            return Finite(v.x) && Finite(v.y) && Finite(v.z);
        }

        /// <summary>
        /// Returns "grave_applied", "grave_in_use" or "grave_changed". allowClaim lets the server
        /// take ownership of a grave with no connected owner; peers always call with false.
        /// </summary>
        static string Apply(ZDO grave, Vector3 dest, bool allowClaim)
        {
            ZNetView view = ZNetScene.instance.FindInstance(grave); Rigidbody body = null;
            if (view != null)
            {
                Container container = view.GetComponent<Container>();
                // A loaded instance must still wrap this same ZDO and keep its tombstone,
                // container and rigidbody, because all of them are updated together below.
                if (!view.IsValid() || !ReferenceEquals(view.GetZDO(), grave) ||
                    view.GetComponent<TombStone>() == null || container == null ||
                    (body = view.GetComponent<Rigidbody>()) == null)
                    return "grave_changed";
                if (container.IsInUse()) return "grave_in_use";
            }
            // The synced in-use flag is checked as well, since it also covers graves with no
            // loaded instance.
            if (grave.GetInt(ZDOVars.s_inUse, 0) != 0) return "grave_in_use";
            if (!grave.IsOwner())
            {
                if (!allowClaim || !ZNet.instance.IsServer() ||
                    (grave.HasOwner() && ZNet.instance.GetPeer(grave.GetOwner()) != null))
                    return "grave_changed";
                // Claiming succeeds only if ownership really passed to this session; otherwise the
                // grave is left untouched.
                grave.SetOwner(ZDOMan.GetSessionID());
                if (!grave.IsOwner()) return "grave_changed";
            }
            // The spawn point is written along with the position because AtDestination checks
            // both.
            grave.Set(ZDOVars.s_spawnPoint, dest);
            grave.SetPosition(dest);
            ClearVelocity(grave, ZDOVars.s_velHash);
            ClearVelocity(grave, ZDOVars.s_bodyVelHash);
            ClearVelocity(grave, ZDOVars.s_bodyAVelHash);
            if (view != null)
            {
                // A loaded instance is moved too, so its stored old position does not overwrite
                // the new one.
                view.transform.position = dest;
                body.position = dest;
                if (!body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
            }
            // On a peer the change is pushed at once so the server can confirm it before the
            // deadline.
            if (!ZNet.instance.IsServer()) ZDOMan.instance.ForceSendZDO(grave.m_uid);
            return "grave_applied";
        }
        static void ClearVelocity(ZDO grave, int key)
        {
            // Only nonzero velocities are written, which avoids needless data changes.
            if (grave.GetVec3(key, Vector3.zero).sqrMagnitude > 0f)
                grave.Set(key, Vector3.zero);
        }
        static bool AtDestination(ZDO grave, Vector3 destination)
        {
            Vector3 delta = grave.GetPosition() - destination;
            // A missing spawn point defaults to NaN, which fails the comparison. The spawn point
            // must be within about 0.03 units, while the position may be up to 4 units off
            // horizontally and 6 vertically, so the grave may have settled after being placed.
            return (grave.GetVec3(ZDOVars.s_spawnPoint,
                    new Vector3(float.NaN, 0f, 0f)) - destination).sqrMagnitude < 0.001f &&
                Finite(delta) && delta.x * delta.x + delta.z * delta.z <= 16f &&
                Math.Abs(delta.y) <= 6f;
        }

        internal static ServerManagerCommandResult Receive(string body, out long revision)
        {
            revision = 0L;
            // This side only runs on a client; the body must be exactly 64 base64 characters,
            // which decode to the 48 bytes of the five fields Dispatch writes.
            if (ZNet.instance == null || ZNet.instance.IsServer() ||
                ZNetScene.instance == null || ZDOMan.instance == null ||
                body.Length != 64)
                return ServerCommands.Failure("grave_changed", "Grave request unavailable.");
            try
            {
                byte[] data = Convert.FromBase64String(body);
                if (data.Length != 48)
                    return ServerCommands.Failure("grave_changed", "Invalid grave request.");
                ZPackage payload = new ZPackage(data);
                long world = payload.ReadLong();
                ZDOID id = payload.ReadZDOID();
                long expected = payload.ReadLong();
                Vector3 dest = payload.ReadVector3();
                double remaining = payload.ReadDouble() - ZNet.instance.GetTimeSeconds();
                // Remaining time must be positive and no more than RemoteSeconds plus 5 seconds,
                // which allows for clock drift but rejects deadlines too far ahead.
                if (world != ZNet.instance.GetWorldUID() || !Finite(dest) ||
                    !(remaining > 0.0) || remaining > RemoteSeconds + 5.0)
                    return ServerCommands.Failure(
                        "grave_changed", "The grave request expired or the world changed.");
                ZDO grave = ZDOMan.instance.GetZDO(id);
                GameObject prefab = GetPlayerGravePrefab();
                // The grave must still belong to the expected player and be owned by this peer;
                // the peer never claims ownership.
                if (prefab == null || !Matches(grave, StringExtensionMethods.GetStableHashCode(
                        prefab.name), expected) || !grave.IsOwner())
                    return ServerCommands.Failure(
                        "grave_changed", "The grave or its network owner changed.");
                string result = Apply(grave, dest, false);
                // The revision is read after Apply, so Tick can wait until the server's copy
                // reaches it.
                revision = grave.DataRevision;
                return new ServerManagerCommandResult(result == "grave_applied",
                    result, "", "", null);
            }
            catch (Exception e) when (!IntegrityCanonical.IsFatal(e))
            {
                return ServerCommands.Failure(
                    "grave_unconfirmed", "Grave move could not be confirmed.");
            }
        }

        /// <summary>
        /// The grave prefab comes from the player prefab's tombstone and is used only if the scene
        /// registers that same object and it has both TombStone and Container.
        /// </summary>
        static GameObject GetPlayerGravePrefab()
        {
            GameObject prefab = Game.instance == null ? null : Game.instance.m_playerPrefab;
            GameObject tomb = prefab == null ? null :
                prefab.GetComponent<Player>()?.m_tombstone;
            return tomb != null && ZNetScene.instance.GetPrefab(tomb.name) == tomb &&
                tomb.GetComponent<TombStone>() != null &&
                tomb.GetComponent<Container>() != null ? tomb : null;
        }

        /// <summary>
        /// Returns false only when the request id belongs to no pending request of the active run;
        /// a reply from the wrong connection or session is treated as handled but changes nothing.
        /// </summary>
        internal static bool Reply(ZRpc rpc, AdminPacket packet)
        {
            Run run = _active;
            if (run == null || !run.Pending.TryGetValue(packet.RequestId, out Remote remote))
                return false;
            if (!ReferenceEquals(remote.Rpc, rpc) ||
                !ProtocolByteUtil.FixedTimeEquals(remote.Session, packet.SessionId))
                return true;
            // Repeated acknowledgements are ignored, so the first accepted revision stays.
            if (remote.Acknowledged) return true;
            // The revision range is that of an unsigned 32-bit value, matching the cast made in
            // Tick.
            if (packet.Arguments[0] == "1" && packet.Arguments[1] == "grave_applied" &&
                packet.Revision >= 0L && packet.Revision <= 0xFFFFFFFFL)
            {
                remote.Acknowledged = true;
                remote.Revision = packet.Revision;
            }
            else
            {
                if (packet.Arguments[0] == "0" && packet.Arguments[1] == "grave_in_use")
                    ++run.Busy;
                else if (packet.Arguments[0] == "0" && packet.Arguments[1] == "grave_changed")
                    ++run.Skipped;
                else ++run.Unconfirmed;
                // A rejection ends the request at once, while an acknowledgement keeps it pending
                // until Tick sees the change locally.
                run.Pending.Remove(packet.RequestId);
            }
            return true;
        }
        internal static void Clear()
        {
            Run run = _active;
            if (run != null) Finish(run, "The server command session ended.");
        }
        /// <summary>
        /// Pending requests become unconfirmed and graves not yet dispatched become skipped, so the
        /// counts always cover every matched grave. The result is complete only when nothing was
        /// interrupted, busy, skipped or unconfirmed.
        /// </summary>
        static void Finish(Run run, string interrupted = null)
        {
            _active = null;
            run.Unconfirmed += run.Pending.Count;
            run.Skipped += run.Graves.Count - run.Next;
            bool complete = interrupted == null && run.Unconfirmed == 0 &&
                run.Busy == 0 && run.Skipped == 0;
            string message = string.Format(
                "Graves matched {0}, moved {1}, in use {2}, skipped {3}, unconfirmed {4}.",
                run.Graves.Count, run.Moved, run.Busy, run.Skipped, run.Unconfirmed);
            if (interrupted != null)
                message = message + " " + interrupted +
                    (run.Scanned ? "" : " The search was incomplete.");
            if (run.Unconfirmed > 0) message += " Inspect the graves before retrying.";
            run.Completion.TrySetResult(new ServerManagerCommandResult(
                complete, complete ? run.Moved > 0 ? "graves_moved" : "no_graves" :
                "grave_recall_incomplete", message, "", null));
        }
    }
}
