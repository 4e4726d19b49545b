// Stand-in for BepInEx (BaseUnityPlugin): plain working replacement, not BepInEx's code.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Base of every plug-in. The constructor reads the BepInPlugin attribute and sets up the log
    /// source (named after the plug-in) and the config file (&lt;Paths.ConfigPath&gt;/&lt;GUID&gt;.cfg).
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null)
                throw new InvalidOperationException($"{GetType().FullName} has no BepInPlugin attribute.");

            // The chain loader lists the plug-in before adding it; otherwise (added by hand) it gets its own info.
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info))
                info = new PluginInfo { Metadata = metadata };
            info.Instance = this;
            Info = info;

            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}
