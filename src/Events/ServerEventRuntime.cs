/*
 * Tracks the world that server commands act on: CommandWorldEpoch rises whenever the world uid
 * seen through ZNet changes, so that a command begun in one world never carries on in the next.
 */
namespace ServerManager.Events
{
    internal static class ServerEventRuntime
    {
        static long _worldUid;
        internal static long CommandWorldEpoch { get; private set; }

        // Called by the plugin every frame; a uid of 0 stands for no world.
        internal static void CheckWorld()
        {
            long uid = ZNet.instance == null ? 0L : ZNet.instance.GetWorldUID();
            if (uid == _worldUid) return;
            _worldUid = uid;
            ++CommandWorldEpoch;
        }
    }
}
