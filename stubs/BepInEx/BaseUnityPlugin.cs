// Stand-in for BepInEx 5's BaseUnityPlugin: a plug-in's component. As in BepInEx, the constructor
// reads the type's BepInPlugin and readies Info, Logger and Config (BepInEx/config/GUID.cfg) before
// Awake runs.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = MetadataOf(GetType());
            if (metadata == null)
                throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            if (metadata.GUID != null && Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
                Info = info;
            else
            {
                Info = NewInfo(GetType(), metadata);
                Info.Instance = this;
            }
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        internal static BepInPlugin MetadataOf(Type type) =>
            (BepInPlugin)type.GetCustomAttributes(typeof(BepInPlugin), true).FirstOrDefault();

        internal static PluginInfo NewInfo(Type type, BepInPlugin metadata) => new PluginInfo
        {
            Metadata = metadata,
            Dependencies = type.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToList(),
            Location = type.Assembly.Location,
        };
    }
}
