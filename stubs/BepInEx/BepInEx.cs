/*
 * Stand-in for the BepInEx loader's API: the plugin attribute, and BaseUnityPlugin, whose
 * Info.Location is the path of the plugin's own DLL.
 */
using System;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public class PluginInfo
    {
        public string Location { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; } = new PluginInfo();

        protected BaseUnityPlugin() => Info.Location = GetType().Assembly.Location;
    }
}
