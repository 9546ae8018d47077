/*
 * A plain stand-in for BepInEx, the plug-in loader, so that the plugin builds and runs here: the
 * plug-in base class with its Logger, the attribute that names a plug-in, and a log source that
 * writes to standard output.
 */
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string Name;
        public BepInPlugin(string guid, string name, string version) { Name = name; }
    }

    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected Logging.ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new Logging.ManualLogSource(info?.Name ?? GetType().Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string m_source;
        public ManualLogSource(string source) { m_source = source; }
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + m_source + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning:" + m_source + "] " + data); }
    }
}
