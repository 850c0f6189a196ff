// Stand-in for BepInEx (assembly BepInEx), the loader that starts plug-ins inside the game and can't be
// had here: only the members that LanroRia calls. Its log goes to standard output.
using System;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) => Name = name;

        public string Name { get; }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(metadata.Name);
            Info = new PluginInfo { Location = GetType().Assembly.Location };
        }

        protected ManualLogSource Logger { get; }

        public PluginInfo Info { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
