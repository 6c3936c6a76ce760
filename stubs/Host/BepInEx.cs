// Stand-in for the BepInEx plugin loader: only the members that the plugin uses. The real loader is
// the host program and is not to be had here; the example host does its part.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // Each plugin logs under the name given in its BepInPlugin attribute.
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new Logging.ManualLogSource(info.Name);
        }

        protected Logging.ManualLogSource Logger { get; private set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) { Write("Info", data); }

        public void LogWarning(object data) { Write("Warning", data); }

        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level + ": " + sourceName + "] " + data);
        }
    }
}
