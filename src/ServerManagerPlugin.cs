/*
 * The plug-in that the game loads on the server and on each client. Awake registers the
 * recallgraves console command; Update runs the world check, the network runtime and, on the
 * server, the active grave recall; OnDestroy ends that recall.
 */
using BepInEx;
using BepInEx.Logging;
using ServerManager.Events;

namespace ServerManager
{
    [BepInPlugin("servermanager", "ServerManager", "1.0.0")]
    public class ServerManagerPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        void Awake()
        {
            Log = Logger;
            new Terminal.ConsoleCommand(ServerManagerRuntime.RecallAction,
                "<target player> [owner id ...]: brings graves in front of the target",
                ServerManagerRuntime.RecallCommand);
        }

        void Update()
        {
            ServerEventRuntime.CheckWorld();
            ServerManagerRuntime.Update();
            if (ZNet.instance != null && ZNet.instance.IsServer()) GraveRecallWorld.Tick();
        }

        // The server command session ends with the plugin.
        void OnDestroy()
        {
            GraveRecallWorld.Clear();
        }
    }
}
