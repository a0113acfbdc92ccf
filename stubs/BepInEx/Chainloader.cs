// Stand-in of BepInEx 5's chainloader for running the plug-in here: the host passes the plug-in
// assemblies (BepInEx would scan BepInEx/plugins); every [BepInPlugin] class deriving from
// BaseUnityPlugin is added to the "BepInEx_Manager" GameObject (DontDestroyOnLoad), so its Awake runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        /// <summary>Loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loaded plug-in instances, in load order.</summary>
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();

        /// <summary>The GameObject that carries the plug-ins.</summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Not BepInEx's own entry (it scans a folder): finds every non-abstract class deriving from
        /// BaseUnityPlugin with a [BepInPlugin] attribute in the given assemblies and adds it to the
        /// manager GameObject (made on first call). A GUID already loaded is skipped. Returns the
        /// plug-ins added by this call.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(params Assembly[] pluginAssemblies)
        {
            List<BaseUnityPlugin> added = new List<BaseUnityPlugin>();
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }

            List<Type> pluginTypes = new List<Type>();
            foreach (Assembly assembly in pluginAssemblies ?? new Assembly[0])
            {
                if (assembly == null)
                {
                    continue;
                }
                pluginTypes.AddRange(GetLoadableTypes(assembly)
                    .Where(type => type.IsClass && !type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type) && MetadataHelper.GetMetadata(type) != null)
                    .OrderBy(type => MetadataHelper.GetMetadata(type).GUID, StringComparer.Ordinal));
            }

            Log.LogInfo(pluginTypes.Count + " plugin" + (pluginTypes.Count == 1 ? string.Empty : "s") + " to load");
            foreach (Type type in pluginTypes)
            {
                BepInPlugin metadata = MetadataHelper.GetMetadata(type);
                if (PluginInfos.ContainsKey(metadata.GUID))
                {
                    Log.LogWarning("Skipping [" + metadata.Name + " " + metadata.Version + "] because a plugin with GUID " + metadata.GUID + " is already loaded");
                    continue;
                }

                PluginInfo info = new PluginInfo(metadata, type.Assembly.Location);
                PluginInfos[metadata.GUID] = info;
                Log.LogInfo("Loading [" + info + "]");
                try
                {
                    BaseUnityPlugin instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                    info.Instance = instance;
                    Plugins.Add(instance);
                    added.Add(instance);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(metadata.GUID);
                    Log.LogError("Error loading [" + info + "]: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                }
            }

            Log.LogMessage("Chainloader startup complete");
            return added;
        }

        /// <summary>
        /// Not part of BepInEx: destroys the manager GameObject now (each plug-in's OnDestroy runs) and
        /// forgets the loaded plug-ins, so a host or test can unload and load again.
        /// </summary>
        public static void UnloadPlugins()
        {
            GameObject manager = ManagerObject;
            ManagerObject = null;
            if (manager != null)
            {
                UnityEngine.Object.DestroyImmediate(manager);
            }
            Plugins.Clear();
            PluginInfos.Clear();
        }

        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(type => type != null);
            }
        }
    }
}
