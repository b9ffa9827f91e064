// Stand-in for the game's entity states (namespace EntityStates): the state base and the states
// that the plug-in names, with their static settings. The hooked methods run through their On.*
// events (On.cs), which hold the game's own bodies.
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;

        public GameObject gameObject => outer.gameObject;
        public CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        public SkillLocator skillLocator => outer.GetComponent<SkillLocator>();
        public InputBank inputBank => outer.GetComponent<InputBank>();
        public CharacterDirection characterDirection => outer.GetComponent<CharacterDirection>();
        /// <summary>A body's model is its first child.</summary>
        public Transform modelTransform => outer.transform.childCount > 0 ? outer.transform.GetChild(0) : null;
        public bool isAuthority => outer.GetComponent<NetworkIdentity>().hasAuthority;

        public Transform FindModelChild(string childName) => modelTransform ? modelTransform.GetComponent<ChildLocator>().FindChild(childName) : null;
        /// <summary>
        /// The ray starts at the object's position here, not at the input bank's aim origin as in
        /// the game.
        /// </summary>
        public Ray GetAimRay() => new Ray(outer.transform.position, inputBank.aimDirection);

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        /// <summary>
        /// The base FixedUpdate is empty here, and fixedAge is advanced by
        /// EntityStateMachine.FixedUpdate instead; in the game the base EntityState.FixedUpdate
        /// advances it, so there an override that skips the base call stops the state's clock.
        /// </summary>
        public virtual void FixedUpdate() { }
    }
}

namespace EntityStates.BrotherMonster
{
    public class WeaponSlam : EntityState
    {
        public static string muzzleString = "SlamZone";
        public static GameObject waveProjectilePrefab = new GameObject("SlamWave"), pillarProjectilePrefab = new GameObject("SlamPillar");
        public static int waveProjectileCount = 12;
        public static float waveProjectileArc = 360f, waveProjectileDamageCoefficient = 1f, waveProjectileForce = 100f, pillarDamageCoefficient = 3f;
        public bool hasDoneBlastAttack;

        public override void OnEnter() => On.EntityStates.BrotherMonster.WeaponSlam.onEnter.Call(this);
        public override void FixedUpdate() => On.EntityStates.BrotherMonster.WeaponSlam.fixedUpdate.Call(this);
    }

    public class HoldSkyLeap : EntityState
    {
        public static float duration = 3f;
        public override void FixedUpdate() => On.EntityStates.BrotherMonster.HoldSkyLeap.fixedUpdate.Call(this);
    }

    public class ExitSkyLeap : EntityState
    {
        public override void OnEnter() => On.EntityStates.BrotherMonster.ExitSkyLeap.onEnter.Call(this);
    }

    public class UltChannelState : EntityState
    {
        public static SkillDef replacementSkillDef = ScriptableObject.CreateInstance<SkillDef>();
    }

    public class UltExitState : EntityState
    {
        public override void OnExit() => On.EntityStates.BrotherMonster.UltExitState.onExit.Call(this);
    }

    public class SpellChannelEnterState : EntityState
    {
        public override void OnExit() => On.EntityStates.BrotherMonster.SpellChannelEnterState.onExit.Call(this);
    }

    public class FistSlam : EntityState
    {
        public static GameObject waveProjectilePrefab = new GameObject("FistWave");
        public static float waveProjectileForce = 100f, healthCostFraction = 0.05f;
        public override void OnEnter() => On.EntityStates.BrotherMonster.FistSlam.onEnter.Call(this);
    }
}

namespace EntityStates.BrotherMonster.Weapon
{
    public class FireLunarShards : EntityState
    {
        public static string muzzleString = "MuzzleShards";
        public static GameObject projectilePrefab = new GameObject("LunarShard");
        public float damageCoefficient = 0.5f, maxSpread = 2f, spreadYawScale = 1f, spreadPitchScale = 1f;
        public override void OnEnter() => On.EntityStates.BrotherMonster.Weapon.FireLunarShards.onEnter.Call(this);
    }

    public class FireLunarShardsHurt : FireLunarShards { }
}

namespace EntityStates.Missions.BrotherEncounter
{
    public class BrotherEncounterBaseState : EntityState
    {
        public ChildLocator childLocator => outer.GetComponent<ChildLocator>();
        public override void OnEnter() => On.EntityStates.Missions.BrotherEncounter.BrotherEncounterBaseState.onEnter.Call(this);
    }
}

namespace EntityStates.Headstompers
{
    public class HeadstompersFall : EntityState
    {
        public static float minimumDamageCoefficient = 1f, maximumDamageCoefficient = 3f, blastRadius = 10f;
        public CharacterBody body => characterBody;
        public void DoStompExplosionAuthority() => On.EntityStates.Headstompers.HeadstompersFall.doStompExplosionAuthority.Call(this);
    }
}

namespace EntityStates.Treebot.TreebotFlower
{
    public class TreebotFlower2Projectile : EntityState
    {
        public static float duration = 8f;
        public override void OnEnter() => On.EntityStates.Treebot.TreebotFlower.TreebotFlower2Projectile.onEnter.Call(this);
    }
}
