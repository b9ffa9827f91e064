using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Missions.BrotherEncounter;
using RoR2;
using RoR2.Projectile;
using SaxtonHale;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;

// The game's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SaxtonHale.Tests
{
    /// <summary>Plays the host: loads the plug-in once through Main's Awake, as the loader does, and
    /// runs the server of a run with the artifact on.</summary>
    public static class Host
    {
        public static readonly string ConfigPath = Path.GetFullPath("BepInEx/config/com.dalderix.saxtonhale.cfg");

        static Host()
        {
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
            new GameObject("BepInEx_Manager").AddComponent<Main>();
            NetworkServer.active = true;
            new GameObject("Run").AddComponent<Run>().gameObject.AddComponent<RunArtifactManager>().SetArtifactEnabledServer(Main.SaxtonHale, true);
        }

        /// <summary>Starts a round on the moon: the players respawned at the stage, in phase 0.</summary>
        public static List<CharacterMaster> NewRound(int players)
        {
            PlayerCharacterMasterController.instances.Clear();
            NetworkUser.readOnlyInstancesList.Clear();
            Chat.log.Clear();
            ProjectileManager.instance.firedProjectiles.Clear();
            GameOverController.instance = null;
            NetworkServer.active = true;
            SaxtonHaleGamemodeLogic.phase = 0;
            SceneManager.LoadScene("moon");
            var stage = new GameObject("Stage").AddComponent<Stage>();
            return Enumerable.Range(1, players).Select(i =>
            {
                var master = new GameObject($"Player {i}").AddComponent<CharacterMaster>();
                master.teamIndex = TeamIndex.Player;
                master.bodyPrefab = BodyCatalog.FindBodyPrefab("CommandoBody");
                master.gameObject.AddComponent<NetworkUser>().masterController = master.gameObject.AddComponent<PlayerCharacterMasterController>();
                stage.RespawnCharacter(master);
                return master;
            }).ToList();
        }

        /// <summary>Spawns the arena boss into a boss group, which a player replaces; returns that player.</summary>
        public static CharacterMaster SpawnArenaBoss(string bodyName = "BrotherBody")
        {
            var arenaBoss = new GameObject("Arena boss").AddComponent<CharacterMaster>();
            arenaBoss.teamIndex = TeamIndex.Monster;
            arenaBoss.bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
            new GameObject("Boss group").AddComponent<BossGroup>().combatSquad.AddMember(arenaBoss);
            arenaBoss.SpawnBody(new Vector3(5, 0, 5), Quaternion.AngleAxis(90, Vector3.up));
            return PlayerCharacterMasterController.instances.Select(p => p.master).SingleOrDefault(m => m.teamIndex == TeamIndex.Monster);
        }

        public static void Kill(CharacterMaster master) => master.GetBody().healthComponent.Suicide();

        public static EntityStateMachine Enter(CharacterMaster master, EntityState state)
        {
            var machine = master.GetBody().GetComponent<EntityStateMachine>();
            machine.SetState(state);
            return machine;
        }

        public static string PickNextStage()
        {
            var choices = new WeightedSelection<SceneDef>();
            choices.AddChoice(SceneCatalog.GetSceneDefFromSceneName("golemplains"), 1f);
            Run.instance.PickNextStageScene(choices);
            return Run.instance.nextStageScene.cachedName;
        }

        /// <summary>The moon's encounter, entered, with its blocking pillars and their one pillar down.</summary>
        public static GameObject Encounter()
        {
            var encounter = new GameObject("BrotherEncounter");
            encounter.AddComponent<ChildLocator>();
            var pillars = new GameObject("BlockingPillars");
            pillars.transform.SetParent(encounter.transform);
            new GameObject("Pillar").transform.SetParent(pillars.transform);
            pillars.SetActive(false);
            pillars.transform.GetChild(0).gameObject.SetActive(false);
            encounter.AddComponent<EntityStateMachine>().SetState(new BrotherEncounterBaseState());
            return pillars;
        }

        public static void With<T>(ConfigEntry<T> setting, T value, System.Action act)
        {
            var old = setting.Value;
            setting.Value = value;
            try { act(); }
            finally { setting.Value = old; }
        }

        public static void AssertNear(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 1e-4f);

        /// <summary>A client that is not the server, connected for the duration of the call.</summary>
        public static NetworkConnection Client(System.Action send)
        {
            var client = new NetworkConnection();
            NetworkServer.connections.Add(client);
            send();
            NetworkServer.connections.Remove(client);
            return client;
        }

        /// <summary>What the client does with the one message that reached it, in its own process.</summary>
        public static void Receive(NetworkConnection client)
        {
            NetworkServer.active = false;
            try { NetworkConnection.handler(new NetworkReader(client.received.Single())); }
            finally { NetworkServer.active = true; }
        }
    }
}
