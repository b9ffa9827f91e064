// The host's part: loads the plug-in as BepInEx loads it, then plays one round on the stand-in
// game as the game would, with the number of players given on the command line (3 when none is).
using System.Linq;
using EntityStates.Missions.BrotherEncounter;
using RoR2;
using SaxtonHale;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Console = System.Console;

var plugin = new GameObject("BepInEx_Manager").AddComponent<Main>();
Console.WriteLine($"Registered artifact {Main.SaxtonHale.cachedName} with index {(int)Main.SaxtonHale.artifactIndex}");
Console.WriteLine($"Config file: {plugin.Config.ConfigFilePath}");

NetworkServer.active = true;
var run = new GameObject("Run").AddComponent<Run>();
// The enabled set is keyed on artifactIndex, so this must follow the artifact's registration,
// which is what gives it an index other than None.
run.gameObject.AddComponent<RunArtifactManager>().SetArtifactEnabledServer(Main.SaxtonHale, true);
// Non-numeric input makes int.Parse throw; with zero players the boss search below finds nothing
// and its First throws.
int players = args.Length > 0 ? int.Parse(args[0]) : 3;
for (int i = 1; i <= players; i++)
{
    var master = new GameObject($"Player {i}").AddComponent<CharacterMaster>();
    master.teamIndex = TeamIndex.Player;
    master.bodyPrefab = BodyCatalog.FindBodyPrefab("CommandoBody");
    master.gameObject.AddComponent<NetworkUser>().masterController = master.gameObject.AddComponent<PlayerCharacterMasterController>();
}

var choices = new WeightedSelection<SceneDef>();
// The game offers the run's last stage, where the boss waits.
choices.AddChoice(SceneCatalog.GetSceneDefFromSceneName("moon"), 1f);
// With one choice of weight 1, Evaluate returns the moon for any random value, so the moon check
// below matters only if a PickNextStageScene handler sets another scene.
run.PickNextStageScene(choices);
SceneManager.LoadScene(run.nextStageScene.cachedName);
Console.WriteLine($"Stage: {run.nextStageScene.cachedName}");
if (run.nextStageScene.cachedName == "moon")
{
    // The moon's encounter, with its blocking pillars down.
    var encounter = new GameObject("BrotherEncounter");
    var pillars = new GameObject("BlockingPillars");
    pillars.transform.SetParent(encounter.transform);
    new GameObject("Pillar").transform.SetParent(pillars.transform);
    pillars.SetActive(false);
    encounter.AddComponent<ChildLocator>();
    // SetState enters the state at once, so any BrotherEncounterBaseState OnEnter handlers run
    // here and see the pillars already inactive.
    encounter.AddComponent<EntityStateMachine>().SetState(new BrotherEncounterBaseState());
}
var stage = new GameObject("Stage").AddComponent<Stage>();
stage.Start();
foreach (var player in PlayerCharacterMasterController.instances) stage.RespawnCharacter(player.master);

var arenaBoss = new GameObject("Arena boss").AddComponent<CharacterMaster>();
arenaBoss.teamIndex = TeamIndex.Monster;
arenaBoss.bodyPrefab = BodyCatalog.FindBodyPrefab(run.nextStageScene.cachedName == "voidraid" ? "MiniVoidRaidCrabBodyPhase1" : "BrotherBody");
new GameObject("Boss group").AddComponent<BossGroup>().combatSquad.AddMember(arenaBoss);
// Joining the squad before spawning lets OnBodyStart handlers find this body's group through
// BossGroup.FindBossGroup.
arenaBoss.SpawnBody(Vector3.zero, Quaternion.identity);

var boss = PlayerCharacterMasterController.instances.Select(p => p.master).First(m => m.teamIndex == TeamIndex.Monster);
Console.WriteLine($"{boss.gameObject.name} became the boss; phase {SaxtonHaleGamemodeLogic.phase}");
while (!GameOverController.instance)
{
    boss.GetBody().healthComponent.Suicide();
    Console.WriteLine($"The boss died; phase {SaxtonHaleGamemodeLogic.phase}");
}
