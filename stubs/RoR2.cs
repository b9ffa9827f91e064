// Stand-in for the game's own library (namespaces RoR2, RoR2.Skills, RoR2.Projectile): the types of
// the game that the plug-in names, each doing at its plainest what its name says. The hooked
// methods run through their On.* events (On.cs), which hold the game's own bodies.
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using EntityStates.BrotherMonster;
using EntityStates.BrotherMonster.Weapon;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum ArtifactIndex { None = -1 }
    public enum ItemIndex { }
    public enum EquipmentIndex { None = -1 }
    public enum BuffIndex { }
    public enum GameEndingIndex { }
    public enum TeamIndex { None = -1, Neutral, Player, Monster }
    public enum DamageType { Generic }
    public enum DamageColorIndex { Default }
    public struct ProcChainMask { }

    public class ArtifactDef : ScriptableObject
    {
        public string cachedName, nameToken, descriptionToken;
        public Sprite smallIconSelectedSprite, smallIconDeselectedSprite;
        public ArtifactIndex artifactIndex = ArtifactIndex.None;
    }

    public static class ArtifactCatalog
    {
        static readonly List<ArtifactDef> artifactDefs = new List<ArtifactDef>();

        internal static void Register(ArtifactDef artifactDef)
        {
            artifactDef.artifactIndex = (ArtifactIndex)artifactDefs.Count;
            artifactDefs.Add(artifactDef);
        }

        public static ArtifactDef GetArtifactDef(ArtifactIndex artifactIndex) => artifactDefs.ElementAtOrDefault((int)artifactIndex);
    }

    public class ItemDef : ScriptableObject { public ItemIndex itemIndex; }
    public class EquipmentDef : ScriptableObject { public EquipmentIndex equipmentIndex; }
    public class BuffDef : ScriptableObject { public BuffIndex buffIndex; }
    public class GameEndingDef : ScriptableObject { public GameEndingIndex gameEndingIndex; }

    public static class RoR2Content
    {
        public static class Items
        {
            public static readonly ItemDef AdaptiveArmor = Def(), BoostHp = Def(), TeleportWhenOob = Def(), FallBoots = Def(), Syringe = Def(), Hoof = Def(),
                SprintBonus = Def(), BossDamageBonus = Def(), BleedOnHit = Def(), EnergizedOnEquipmentUse = Def(), Seed = Def(), HealOnCrit = Def(),
                HealWhileSafe = Def(), Mushroom = Def(), SprintArmor = Def(), AlienHead = Def(), BoostDamage = Def();
            static int count;
            static ItemDef Def() => new ItemDef { itemIndex = (ItemIndex)count++ };
        }

        public static class Equipment
        {
            public static readonly EquipmentDef Meteor = Def(), CritOnUse = Def(), AffixLunar = Def();
            static int count;
            static EquipmentDef Def() => new EquipmentDef { equipmentIndex = (EquipmentIndex)count++ };
        }

        public static class Buffs
        {
            public static readonly BuffDef HiddenInvincibility = Def(), FullCrit = Def();
            static int count;
            static BuffDef Def() => new BuffDef { buffIndex = (BuffIndex)count++ };
        }

        public static class GameEndings
        {
            public static readonly GameEndingDef StandardLoss = new GameEndingDef { gameEndingIndex = 0 };
        }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance;
        public SceneDef nextStageScene;

        void Awake() => instance = this;

        public void PickNextStageScene(WeightedSelection<SceneDef> choices) => On.RoR2.Run.pickNextStageScene.Call(this, choices);
        public void OnFixedUpdate() => On.RoR2.Run.onFixedUpdate.Call(this);
    }

    public class RunArtifactManager : MonoBehaviour
    {
        public static RunArtifactManager instance;
        readonly HashSet<ArtifactIndex> enabledArtifacts = new HashSet<ArtifactIndex>();

        void Awake() => instance = this;

        public bool IsArtifactEnabled(ArtifactIndex artifactIndex) => enabledArtifacts.Contains(artifactIndex);

        public void SetArtifactEnabledServer(ArtifactDef artifactDef, bool newEnabled)
        {
            // No artifact-enabled event is raised here, unlike the game's manager, which announces
            // each change to listeners.
            if (newEnabled) enabledArtifacts.Add(artifactDef.artifactIndex);
            else enabledArtifacts.Remove(artifactDef.artifactIndex);
        }
    }

    public class SceneDef : ScriptableObject { public string cachedName; }

    /// <summary>Every scene name is a scene of the stand-in game; each has one def.</summary>
    public static class SceneCatalog
    {
        static readonly Dictionary<string, SceneDef> sceneDefs = new Dictionary<string, SceneDef>();

        /// <summary>
        /// An unknown name makes a new def here, where the game gives null.
        /// </summary>
        public static SceneDef GetSceneDefFromSceneName(string sceneName) =>
            sceneDefs.TryGetValue(sceneName, out var sceneDef) ? sceneDef : sceneDefs[sceneName] = new SceneDef { cachedName = sceneName, name = sceneName };
    }

    public class WeightedSelection<T>
    {
        readonly List<(T value, float weight)> choices = new List<(T, float)>();

        public void AddChoice(T value, float weight) => choices.Add((value, weight));

        /// <summary>The choice under the point that normalizedIndex (0 to 1) marks along the weights.</summary>
        public T Evaluate(float normalizedIndex)
        {
            float point = normalizedIndex * choices.Sum(c => c.weight);
            foreach (var (value, weight) in choices)
            {
                if (point < weight) return value;
                point -= weight;
            }
            return choices.Select(c => c.value).LastOrDefault();
        }
    }

    public class Stage : MonoBehaviour
    {
        public bool usePod = true;

        public void Start() => On.RoR2.Stage.start.Call(this);
        public Transform GetPlayerSpawnTransform() => On.RoR2.Stage.getPlayerSpawnTransform.Call(this);
        public void RespawnCharacter(CharacterMaster characterMaster) => On.RoR2.Stage.respawnCharacter.Call(this, characterMaster);
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex;
        public bool isBoss;
        public Inventory inventory;
        GameObject bodyInstanceObject;

        void Awake() => inventory = gameObject.AddComponent<Inventory>();

        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        public GameObject GetBodyObject() => bodyInstanceObject;

        public void DestroyBody()
        {
            if (bodyInstanceObject) Destroy(bodyInstanceObject);
            bodyInstanceObject = null;
        }

        /// <summary>Makes the body from bodyPrefab where it is given, then calls OnBodyStart.</summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            bodyInstanceObject = Instantiate(bodyPrefab);
            bodyInstanceObject.transform.position = position;
            bodyInstanceObject.transform.rotation = rotation;
            var body = bodyInstanceObject.GetComponent<CharacterBody>();
            body.master = this;
            OnBodyStart(body);
            return body;
        }

        public bool IsDeadAndOutOfLivesServer()
        {
            var body = GetBody();
            // Extra lives are not counted here, unlike the game, where a pending extra life keeps
            // the master from counting as out.
            return !body || !body.healthComponent.alive;
        }

        public void OnBodyStart(CharacterBody body) => On.RoR2.CharacterMaster.onBodyStart.Call(this, body);
        public void OnBodyDeath(CharacterBody body) => On.RoR2.CharacterMaster.onBodyDeath.Call(this, body);
    }

    public class CharacterBody : MonoBehaviour
    {
        internal static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public CharacterMaster master;
        /// <summary>
        /// These are fixed values here, where the game computes damage and crit from base stats,
        /// level and items; crit is a percent chance, so 1 crits about once in a hundred rolls.
        /// </summary>
        public float damage = 12f, crit = 1f;
        public bool isSprinting;
        List<BuffDef> buffs;

        void Awake()
        {
            buffs = new List<BuffDef>();
            instancesList.Add(this);
        }

        public bool isPlayerControlled => master && master.GetComponent<PlayerCharacterMasterController>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public Transform coreTransform => transform;
        public Vector3 corePosition => transform.position;
        /// <summary>
        /// This is the same point as the core here; the game's foot position lies below the core,
        /// at the bottom of the body.
        /// </summary>
        public Vector3 footPosition => transform.position;

        public bool RollCrit() => Util.CheckRoll(crit, master);
        public void AddBuff(BuffDef buffDef) => buffs.Add(buffDef);
        public bool HasBuff(BuffDef buffDef) => buffs.Contains(buffDef);
        public void Update() => On.RoR2.CharacterBody.update.Call(this);
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health = 100f;
        public bool alive => health > 0f;

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageType damageType = DamageType.Generic) => TakeDamage(health);

        /// <summary>A body that dies while it is still its master's body tells the master.</summary>
        internal void TakeDamage(float damage)
        {
            // No buff is checked here, where the game ignores most damage to a body holding
            // HiddenInvincibility.
            if (!alive) return;
            health -= damage;
            var body = GetComponent<CharacterBody>();
            if (!alive && body.master && body.master.GetBody() == body) body.master.OnBodyDeath(body);
        }
    }

    public class Inventory : MonoBehaviour
    {
        readonly Dictionary<ItemIndex, int> itemStacks = new Dictionary<ItemIndex, int>();
        EquipmentIndex equipmentIndex = EquipmentIndex.None;

        public int GetItemCount(ItemDef itemDef) => itemStacks.TryGetValue(itemDef.itemIndex, out var count) ? count : 0;
        public void GiveItem(ItemDef itemDef, int count = 1) => itemStacks[itemDef.itemIndex] = GetItemCount(itemDef) + count;

        public void CopyItemsFrom(Inventory other)
        {
            itemStacks.Clear();
            foreach (var stack in other.itemStacks) itemStacks[stack.Key] = stack.Value;
        }

        public EquipmentIndex GetEquipmentIndex() => equipmentIndex;
        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex) => equipmentIndex = newEquipmentIndex;
    }

    public class TeamManager
    {
        public static readonly TeamManager instance = new TeamManager();
        readonly Dictionary<TeamIndex, uint> levels = new Dictionary<TeamIndex, uint>();

        public void SetTeamLevel(TeamIndex teamIndex, uint newLevel) => levels[teamIndex] = newLevel;
        public uint GetTeamLevel(TeamIndex teamIndex) => levels.TryGetValue(teamIndex, out var level) ? level : 1;
    }

    public class BossGroup : MonoBehaviour
    {
        static readonly List<BossGroup> instancesList = new List<BossGroup>();
        public CombatSquad combatSquad;

        void Awake()
        {
            combatSquad = gameObject.AddComponent<CombatSquad>();
            instancesList.Add(this);
        }

        public static BossGroup FindBossGroup(CharacterBody body) => instancesList.Find(group => group.combatSquad.membersList.Contains(body.master));
    }

    public class CombatSquad : MonoBehaviour
    {
        public readonly List<CharacterMaster> membersList = new List<CharacterMaster>();
        public void AddMember(CharacterMaster memberMaster) => membersList.Add(memberMaster);
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public static readonly List<PlayerCharacterMasterController> instances = new List<PlayerCharacterMasterController>();
        public CharacterMaster master => GetComponent<CharacterMaster>();
        void Awake() => instances.Add(this);
    }

    public class NetworkUser : MonoBehaviour
    {
        public static readonly List<NetworkUser> readOnlyInstancesList = new List<NetworkUser>();
        public PlayerCharacterMasterController masterController;
        public CharacterMaster master => masterController.master;
        void Awake() => readOnlyInstancesList.Add(this);
    }

    public static class Chat
    {
        public static readonly List<string> log = new List<string>();

        /// <summary>Keeps the message in the chat log and prints it, as the game's chat shows it.</summary>
        public static void SendBroadcastChat(SimpleChatMessage message)
        {
            log.Add(message.baseToken);
            // The token is printed as given; the game's chat looks it up in the language table
            // first.
            System.Console.WriteLine(message.baseToken);
        }

        public class SimpleChatMessage
        {
            public string baseToken;
        }
    }

    public class RunReport
    {
        public GameEndingDef gameEnding;
        public static RunReport Generate(Run run, GameEndingDef gameEnding) => new RunReport { gameEnding = gameEnding };
    }

    public class GameOverController : MonoBehaviour
    {
        public static GameOverController instance;
        public RunReport runReport;
        public bool clientGameOver;

        void Awake() => instance = this;

        public void SetRunReport(RunReport newRunReport) => runReport = newRunReport;
        public void CallRpcClientGameOver() => clientGameOver = true;
    }

    public class SetStateOnHurt : MonoBehaviour { public bool canBeFrozen = true; }

    public class InputBank : MonoBehaviour { public Vector3 aimDirection = new Vector3(0, 0, 1); }

    public class CharacterDirection : MonoBehaviour { public Vector3 forward = new Vector3(0, 0, 1); }

    /// <summary>Every body name is a body of the stand-in game; each has one prefab, with the parts
    /// that the game's code and the plug-in read, and a model that holds the attack muzzles.</summary>
    public static class BodyCatalog
    {
        static readonly Dictionary<string, GameObject> bodyPrefabs = new Dictionary<string, GameObject>();

        public static GameObject FindBodyPrefab(string bodyName)
        {
            // An unknown name builds a new prefab here, where the game gives null.
            if (bodyPrefabs.TryGetValue(bodyName, out var prefab)) return prefab;
            prefab = bodyPrefabs[bodyName] = new GameObject(bodyName);
            prefab.AddComponent<CharacterBody>();
            prefab.AddComponent<HealthComponent>();
            prefab.AddComponent<SetStateOnHurt>();
            prefab.AddComponent<NetworkIdentity>();
            prefab.AddComponent<InputBank>();
            prefab.AddComponent<CharacterDirection>();
            prefab.AddComponent<EntityStateMachine>();
            var skillLocator = prefab.AddComponent<SkillLocator>();
            skillLocator.utility = prefab.AddComponent<GenericSkill>();
            skillLocator.special = prefab.AddComponent<GenericSkill>();
            var model = new GameObject("Model");
            model.transform.SetParent(prefab.transform);
            model.AddComponent<ChildLocator>();
            foreach (var muzzle in new[] { WeaponSlam.muzzleString, FireLunarShards.muzzleString }) new GameObject(muzzle).transform.SetParent(model.transform);
            return prefab;
        }
    }

    public class Console : MonoBehaviour
    {
        public struct CmdSender
        {
            public NetworkUser networkUser;
        }

        public void RunCmd(CmdSender sender, string concommandName, List<string> userArgs) => On.RoR2.Console.runCmd.Call(this, sender, concommandName, userArgs);
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public EntityState state;

        public void SetState(EntityState newState)
        {
            state?.OnExit();
            state = newState;
            newState.outer = this;
            newState.OnEnter();
        }

        public void FixedUpdate()
        {
            if (state == null) return;
            state.fixedAge += Time.fixedDeltaTime;
            state.FixedUpdate();
        }
    }

    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Default, Loadout, Upgrade, Network, Replacement, Contextual }
        List<(object source, SkillDef skillDef, SkillOverridePriority priority)> overrides;

        void Awake() => overrides = new List<(object, SkillDef, SkillOverridePriority)>();

        /// <summary>The skill of the highest override, or none.</summary>
        public SkillDef skillDef => overrides.OrderBy(o => o.priority).Select(o => o.skillDef).LastOrDefault();

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority) => overrides.Add((source, skillDef, priority));
        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority) => overrides.Remove((source, skillDef, priority));
    }

    public class SkillLocator : MonoBehaviour { public GenericSkill utility, special; }

    /// <summary>Finds a child anywhere under its object by name.</summary>
    public class ChildLocator : MonoBehaviour
    {
        /// <summary>
        /// This searches the whole hierarchy by object name, depth first; the game's locator looks
        /// names up in a list of name and transform pairs set on the component.
        /// </summary>
        public Transform FindChild(string childName) => Find(transform, childName);

        static Transform Find(Transform parent, string childName)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);
                var found = child.gameObject.name == childName ? child : Find(child, childName);
                if (found) return found;
            }
            return null;
        }
    }

    public static class Util
    {
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) =>
            forward.x == 0 && forward.y == 0 && forward.z == 0 ? Quaternion.identity : Quaternion.LookRotation(forward);

        /// <summary>
        /// The master's luck is ignored here; the game rerolls according to the master's luck.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster) => Random.value * 100f < percentChance;

        /// <summary>Turns the direction by a random spread between min and max degrees, scaled in yaw
        /// and pitch, plus the bonus yaw and pitch.</summary>
        public static Vector3 ApplySpread(Vector3 aimDirection, float minSpread, float maxSpread, float spreadYawScale, float spreadPitchScale, float bonusYaw, float bonusPitch)
        {
            float spread = minSpread + Random.value * (maxSpread - minSpread), roll = Random.value * 2f * (float)System.Math.PI;
            float yaw = (float)System.Math.Cos(roll) * spread * spreadYawScale + bonusYaw, pitch = (float)System.Math.Sin(roll) * spread * spreadPitchScale + bonusPitch;
            return Quaternion.LookRotation(aimDirection) * (Quaternion.AngleAxis(yaw, Vector3.up) * (Quaternion.AngleAxis(-pitch, new Vector3(1, 0, 0)) * new Vector3(0, 0, 1)));
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject { }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner, target;
        public Vector3 position;
        public Quaternion rotation;
        public float damage, force;
        public bool crit, useFuseOverride, useSpeedOverride;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
    }

    public class ProjectileManager
    {
        public static readonly ProjectileManager instance = new ProjectileManager();
        /// <summary>What was fired, in order.</summary>
        public readonly List<FireProjectileInfo> firedProjectiles = new List<FireProjectileInfo>();

        public void FireProjectile(GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage, float force, bool crit,
            DamageColorIndex damageColorIndex, GameObject target, float speedOverride) =>
            FireProjectile(new FireProjectileInfo { projectilePrefab = prefab, position = position, rotation = rotation, owner = owner, damage = damage, force = force,
                crit = crit, damageColorIndex = damageColorIndex, target = target, useSpeedOverride = speedOverride != -1f });

        /// <summary>Makes the projectile from its prefab where it is aimed.</summary>
        public void FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            // The projectile is only instantiated and recorded in firedProjectiles; it is never
            // spawned over the network, as the game does on the server.
            var projectile = Object.Instantiate(fireProjectileInfo.projectilePrefab);
            projectile.transform.position = fireProjectileInfo.position;
            projectile.transform.rotation = fireProjectileInfo.rotation;
            firedProjectiles.Add(fireProjectileInfo);
        }
    }
}
