// Stand-in of BepInEx 5's plug-in base, plug-in attribute and paths for running the plug-in here:
// a plug-in is a MonoBehaviour with a Logger named after its BepInPlugin name and a Config file at
// Paths.ConfigPath/<GUID>.cfg, as BepInEx gives it.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>
    /// Base of every plug-in. The constructor reads the class's [BepInPlugin] attribute and makes the
    /// plug-in's log source and config file, as BepInEx 5 does.
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = MetadataHelper.GetMetadata(GetType());
            if (metadata == null)
            {
                throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            }

            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out info) || info.Instance != null)
            {
                info = new PluginInfo(metadata, GetType().Assembly.Location);
            }
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        /// <summary>Information about this plug-in as the chainloader loaded it.</summary>
        public PluginInfo Info { get; }

        /// <summary>Log source named after the plug-in's BepInPlugin name.</summary>
        public ManualLogSource Logger { get; }

        /// <summary>Config file at Paths.ConfigPath/&lt;GUID&gt;.cfg.</summary>
        public ConfigFile Config { get; }
    }

    /// <summary>Marks a class as a plug-in: its unique GUID, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            System.Version parsed;
            this.Version = System.Version.TryParse(Version, out parsed) ? parsed : null;
        }

        public string GUID { get; protected set; }

        public string Name { get; protected set; }

        public Version Version { get; protected set; }
    }

    /// <summary>A loaded plug-in: its attribute, the file it came from and its instance.</summary>
    public class PluginInfo
    {
        internal PluginInfo(BepInPlugin metadata, string location)
        {
            Metadata = metadata;
            Location = location;
        }

        public BepInPlugin Metadata { get; internal set; }

        public string Location { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString()
        {
            return Metadata.Name + " " + Metadata.Version;
        }
    }

    /// <summary>Reads the [BepInPlugin] attribute of a plug-in type.</summary>
    public static class MetadataHelper
    {
        public static BepInPlugin GetMetadata(Type pluginType)
        {
            object[] attributes = pluginType.GetCustomAttributes(typeof(BepInPlugin), false);
            return attributes.Length == 0 ? null : (BepInPlugin)attributes[0];
        }

        public static BepInPlugin GetMetadata(object plugin)
        {
            return plugin == null ? null : GetMetadata(plugin.GetType());
        }
    }

    /// <summary>
    /// BepInEx's folders. Only ConfigPath is used here. Not as in BepInEx: the host or a test sets it
    /// (public setter); before that it comes from the environment variable BEPINEX_CONFIG_PATH or is
    /// BepInEx/config under the current directory.
    /// </summary>
    public static class Paths
    {
        public const string ConfigPathVariable = "BEPINEX_CONFIG_PATH";

        private static string _configPath;

        public static string ConfigPath
        {
            get
            {
                if (string.IsNullOrEmpty(_configPath))
                {
                    string fromEnvironment = Environment.GetEnvironmentVariable(ConfigPathVariable);
                    _configPath = string.IsNullOrEmpty(fromEnvironment)
                        ? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config")
                        : Path.GetFullPath(fromEnvironment);
                }
                return _configPath;
            }
            set
            {
                _configPath = string.IsNullOrEmpty(value) ? null : Path.GetFullPath(value);
            }
        }
    }
}
