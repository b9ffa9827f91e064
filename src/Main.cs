/*
 * BepInEx entry point for the mod. Awake wires every hook class, registers the artifact and the
 * SyncPhase network message, and binds the config entries that the hooks read as static fields.
 * The hooks are attached before the entries are bound; this is sound only because each hook body
 * reads an entry's Value when it fires during play, not when it is attached. The plugin declares a
 * hard dependency on R2API and the submodules it uses, and requires every player to run this exact
 * mod version.
 */
using BepInEx;
using BepInEx.Configuration;
using R2API;
using R2API.Networking;
using R2API.Utils;
using RoR2;
using UnityEngine;

namespace SaxtonHale
{
    /// <summary>
    /// Server and clients exchange SyncPhase messages and share the changed boss behaviour, so the
    /// network attribute below makes every player need the same mod version.
    /// </summary>
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin("com.dalderix.saxtonhale", "SaxtonHale", "1.1.1")]
    [R2APISubmoduleDependency(nameof(LanguageAPI))]
    [R2APISubmoduleDependency(nameof(ArtifactAPI))]
    [R2APISubmoduleDependency(nameof(NetworkingAPI))]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    public class Main : BaseUnityPlugin
    {
        /// <summary>
        /// Placeholder so the field is not null before Artifacts.RegisterArtifacts replaces it with
        /// the registered definition.
        /// </summary>
        public static ArtifactDef SaxtonHale = ScriptableObject.CreateInstance<ArtifactDef>();

        public static ConfigEntry<bool> naturalRounds;
        public static ConfigEntry<bool> doMoonPillars;
        public static ConfigEntry<bool> useVoidArena;
        public static ConfigEntry<bool> disableMithrixGameplayChanges;
        public static ConfigEntry<int> playerLevel;
        public static ConfigEntry<int> bossLevel;
        /// <summary>
        /// Read by the phase-1 slam hook in MithrixChanges, where 360 degrees is split by this
        /// count.
        /// </summary>
        public static ConfigEntry<int> ballAmount;
        /// <summary>
        /// Gates the chat commands in ChatCommands; with it off every command passes through
        /// unchanged.
        /// </summary>
        public static ConfigEntry<bool> enableDebugCommands;

        private void Awake()
        {
            SaxtonHaleGamemodeLogic.AttachHooks();
            SurvivorChanges.AttachHooks();
            MithrixChanges.AttachHooks();
            // Must run during Awake so the artifact definition is added to content before the game
            // loads its catalogs.
            Artifacts.RegisterArtifacts();
            ChatCommands.AttachHooks();

            naturalRounds = base.Config.Bind<bool>("Gameplay Options", "Natural Rounds", false, "Whether or not for Saxton Hale Mode to only take effect at the end of a run");
            doMoonPillars = base.Config.Bind<bool>("Gameplay Options", "Do Moon Pillars", false, "Whether or not pillars should be active on the Moon Arena.");
            useVoidArena = base.Config.Bind<bool>("Gameplay Options", "Use Void Arena", true, "Whether or not Voidling's Void Arena should be in the map pool.");
            disableMithrixGameplayChanges = base.Config.Bind<bool>("Gameplay Options", "Disable Mithrix Gameplay Changes", false, "Whether or not Mithrix's gameplay changes should be disabled. Enable this if you intend to use a modded Mithrix.");
            playerLevel = base.Config.Bind<int>("Gameplay Options", "Player Level", 20, "Set the player level during Saxton Hale Mode (only applies if natural rounds is disabled)");
            bossLevel = base.Config.Bind<int>("Gameplay Options", "Boss Level", 36, "Set the boss level during Saxton Hale Mode (only applies if natural rounds is disabled, also applies to minions)");
            // With the default of 6 the phase-1 slam fires one extra wave every 60 degrees in a
            // full ring; 0 fires none, since the loop never runs.
            ballAmount = base.Config.Bind<int>("Gameplay Options", "Ball Amount", 6, "Sets the amount of balls Mithrix spawns when he slams his hammer in phase 1 when the artifact is enabled");
            enableDebugCommands = base.Config.Bind<bool>("Misc", "Enable Debug Commands", false, "Enable this to turn on debug commands. Not useful for actually playing the mod");

            // Registering the message type lets clients decode the phase updates the server sends
            // when the boss moves to phase 2 or 3.
            NetworkingAPI.RegisterMessageType<SyncPhase>();
        }
    }
}
