// Stand-in for BepInEx (Bootstrap.Chainloader): plain working replacement, not BepInEx's code.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins keyed by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Stand-in loader: lists the plug-in by GUID, then creates its GameObject and adds the
        /// component (so Awake runs and already sees itself in PluginInfos).
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
            if (metadata == null)
                throw new ArgumentException($"{pluginType.FullName} has no BepInPlugin attribute.");

            var info = new PluginInfo { Metadata = metadata };
            PluginInfos[metadata.GUID] = info;
            var go = new GameObject(metadata.Name);
            // BepInEx keeps its plug-ins across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent(pluginType);
            return info.Instance;
        }
    }
}
