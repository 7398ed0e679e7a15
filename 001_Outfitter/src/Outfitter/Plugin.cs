using BepInEx;
using Jotunn.Utils;
using Outfitter.Stands;
using DrareVex.Kit;

namespace Outfitter
{
    /// <summary>
    /// Outfitter's BepInEx plug-in — shell only. It initializes the stands' storage in every process and starts the
    /// module wherever there is a graphics device.
    /// </summary>
    [BepInPlugin(Module.Guid, Module.Name, Module.Version)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("randyknapp.mods.equipmentandquickslots", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.AzuExtendedPlayerInventory", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("shudnal.ExtraSlots", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("aedenthorn.ExtendedPlayerInventory", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.bruce.valheim.comfyquickslots", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInIncompatibility("modprojects.outfitter")]
    [BepInIncompatibility("modprojects.drarevex")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <inheritdoc cref="ModuleHost.RunAlone"/>
        private ModuleHost host;

        void Awake()
        {
            // Runs in every process, a headless server included.
            StandStorageLifecycle.Initialize(Logger);

            if (UnityEngine.SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                host = ModuleHost.RunAlone(this, new Module(), Logger);
            }
        }

        void Update() => host?.Update();
        void LateUpdate() => host?.LateUpdate();
    }
}
