// Replacement for the generated hook assembly of the game (On.*): an event for each of the game's
// methods that the plug-in hooks, with its orig_ and hook_ delegate types. The stand-in game's
// method runs through the event's handlers, and the innermost orig is the game's own body, given
// here with each event.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using ES = EntityStates;
using R = RoR2;
using UnityEngine;

namespace On
{
    /// <summary>The handlers of one hooked method. The last added is outermost, each handler's orig
    /// calls the next, and the innermost orig is the game's own body.</summary>
    internal sealed class Hook<TOrig, THook> where TOrig : Delegate where THook : Delegate
    {
        readonly TOrig body;
        readonly List<THook> handlers = new List<THook>();

        public Hook(TOrig body) => Call = this.body = body;

        public TOrig Call { get; private set; }

        public void Add(THook handler) { handlers.Add(handler); Chain(); }

        public void Remove(THook handler) { handlers.Remove(handler); Chain(); }

        void Chain()
        {
            var parameters = typeof(TOrig).GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            Call = body;
            foreach (var handler in handlers)
                Call = Expression.Lambda<TOrig>(Expression.Invoke(Expression.Constant(handler), new Expression[] { Expression.Constant(Call) }.Concat(parameters)), parameters).Compile();
        }
    }
}

namespace On.RoR2
{
    public static class Run
    {
        public delegate void orig_PickNextStageScene(R.Run self, R.WeightedSelection<R.SceneDef> choices);
        public delegate void hook_PickNextStageScene(orig_PickNextStageScene orig, R.Run self, R.WeightedSelection<R.SceneDef> choices);
        /// <summary>
        /// Draws from UnityEngine.Random here; the game draws the next stage from the run's own
        /// random generator.
        /// </summary>
        internal static readonly Hook<orig_PickNextStageScene, hook_PickNextStageScene> pickNextStageScene = new Hook<orig_PickNextStageScene, hook_PickNextStageScene>((self, choices) => self.nextStageScene = choices.Evaluate(UnityEngine.Random.value));
        public static event hook_PickNextStageScene PickNextStageScene { add => pickNextStageScene.Add(value); remove => pickNextStageScene.Remove(value); }

        public delegate void orig_OnFixedUpdate(R.Run self);
        public delegate void hook_OnFixedUpdate(orig_OnFixedUpdate orig, R.Run self);
        internal static readonly Hook<orig_OnFixedUpdate, hook_OnFixedUpdate> onFixedUpdate = new Hook<orig_OnFixedUpdate, hook_OnFixedUpdate>(self => { });
        public static event hook_OnFixedUpdate OnFixedUpdate { add => onFixedUpdate.Add(value); remove => onFixedUpdate.Remove(value); }
    }

    public static class Stage
    {
        public delegate void orig_Start(R.Stage self);
        public delegate void hook_Start(orig_Start orig, R.Stage self);
        internal static readonly Hook<orig_Start, hook_Start> start = new Hook<orig_Start, hook_Start>(self => { });
        public static event hook_Start Start { add => start.Add(value); remove => start.Remove(value); }

        public delegate Transform orig_GetPlayerSpawnTransform(R.Stage self);
        public delegate Transform hook_GetPlayerSpawnTransform(orig_GetPlayerSpawnTransform orig, R.Stage self);
        /// <summary>
        /// Every player spawns at the stage object's own transform here, not at a spawn point
        /// chosen by the game.
        /// </summary>
        internal static readonly Hook<orig_GetPlayerSpawnTransform, hook_GetPlayerSpawnTransform> getPlayerSpawnTransform = new Hook<orig_GetPlayerSpawnTransform, hook_GetPlayerSpawnTransform>(self => self.transform);
        public static event hook_GetPlayerSpawnTransform GetPlayerSpawnTransform { add => getPlayerSpawnTransform.Add(value); remove => getPlayerSpawnTransform.Remove(value); }

        public delegate void orig_RespawnCharacter(R.Stage self, R.CharacterMaster characterMaster);
        public delegate void hook_RespawnCharacter(orig_RespawnCharacter orig, R.Stage self, R.CharacterMaster characterMaster);
        /// <summary>
        /// usePod is ignored: the body is always remade at once at the spawn transform, unlike the
        /// game, which can drop players in a pod.
        /// </summary>
        internal static readonly Hook<orig_RespawnCharacter, hook_RespawnCharacter> respawnCharacter = new Hook<orig_RespawnCharacter, hook_RespawnCharacter>((self, master) =>
        {
            var spawn = self.GetPlayerSpawnTransform();
            master.DestroyBody();
            master.SpawnBody(spawn.position, spawn.rotation);
        });
        public static event hook_RespawnCharacter RespawnCharacter { add => respawnCharacter.Add(value); remove => respawnCharacter.Remove(value); }
    }

    public static class CharacterMaster
    {
        public delegate void orig_OnBodyStart(R.CharacterMaster self, R.CharacterBody body);
        public delegate void hook_OnBodyStart(orig_OnBodyStart orig, R.CharacterMaster self, R.CharacterBody body);
        internal static readonly Hook<orig_OnBodyStart, hook_OnBodyStart> onBodyStart = new Hook<orig_OnBodyStart, hook_OnBodyStart>((self, body) => { });
        public static event hook_OnBodyStart OnBodyStart { add => onBodyStart.Add(value); remove => onBodyStart.Remove(value); }

        public delegate void orig_OnBodyDeath(R.CharacterMaster self, R.CharacterBody body);
        public delegate void hook_OnBodyDeath(orig_OnBodyDeath orig, R.CharacterMaster self, R.CharacterBody body);
        /// <summary>
        /// Empty here, so a body's death does nothing further unless a handler acts; the game's own
        /// method does more, such as using an extra life.
        /// </summary>
        internal static readonly Hook<orig_OnBodyDeath, hook_OnBodyDeath> onBodyDeath = new Hook<orig_OnBodyDeath, hook_OnBodyDeath>((self, body) => { });
        public static event hook_OnBodyDeath OnBodyDeath { add => onBodyDeath.Add(value); remove => onBodyDeath.Remove(value); }
    }

    public static class CharacterBody
    {
        public delegate void orig_Update(R.CharacterBody self);
        public delegate void hook_Update(orig_Update orig, R.CharacterBody self);
        internal static readonly Hook<orig_Update, hook_Update> update = new Hook<orig_Update, hook_Update>(self => { });
        public static event hook_Update Update { add => update.Add(value); remove => update.Remove(value); }
    }

    public static class Console
    {
        public delegate void orig_RunCmd(R.Console self, R.Console.CmdSender sender, string concommandName, List<string> userArgs);
        public delegate void hook_RunCmd(orig_RunCmd orig, R.Console self, R.Console.CmdSender sender, string concommandName, List<string> userArgs);
        internal static readonly Hook<orig_RunCmd, hook_RunCmd> runCmd = new Hook<orig_RunCmd, hook_RunCmd>((self, sender, concommandName, userArgs) =>
        {
            // Only say is handled and any other name is printed as unknown; the game's console
            // dispatches to every registered command.
            if (concommandName.Equals("say", StringComparison.OrdinalIgnoreCase)) R.Chat.SendBroadcastChat(new R.Chat.SimpleChatMessage { baseToken = userArgs[0] });
            else System.Console.WriteLine($"Unknown command: {concommandName}");
        });
        public static event hook_RunCmd RunCmd { add => runCmd.Add(value); remove => runCmd.Remove(value); }
    }
}

namespace On.EntityStates.BrotherMonster
{
    public static class WeaponSlam
    {
        public delegate void orig_OnEnter(ES.BrotherMonster.WeaponSlam self);
        public delegate void hook_OnEnter(orig_OnEnter orig, ES.BrotherMonster.WeaponSlam self);
        internal static readonly Hook<orig_OnEnter, hook_OnEnter> onEnter = new Hook<orig_OnEnter, hook_OnEnter>(self => { });
        public static event hook_OnEnter OnEnter { add => onEnter.Add(value); remove => onEnter.Remove(value); }

        // The slam's blast goes off at its first tick.
        public delegate void orig_FixedUpdate(ES.BrotherMonster.WeaponSlam self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, ES.BrotherMonster.WeaponSlam self);
        /// <summary>
        /// Only the flag is set: no blast attack, shock wave or pillar is made, unlike the game's
        /// slam.
        /// </summary>
        internal static readonly Hook<orig_FixedUpdate, hook_FixedUpdate> fixedUpdate = new Hook<orig_FixedUpdate, hook_FixedUpdate>(self => self.hasDoneBlastAttack = true);
        public static event hook_FixedUpdate FixedUpdate { add => fixedUpdate.Add(value); remove => fixedUpdate.Remove(value); }
    }

    public static class HoldSkyLeap
    {
        public delegate void orig_FixedUpdate(ES.BrotherMonster.HoldSkyLeap self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, ES.BrotherMonster.HoldSkyLeap self);
        internal static readonly Hook<orig_FixedUpdate, hook_FixedUpdate> fixedUpdate = new Hook<orig_FixedUpdate, hook_FixedUpdate>(self =>
        {
            if (self.fixedAge >= ES.BrotherMonster.HoldSkyLeap.duration) self.outer.SetState(new ES.BrotherMonster.ExitSkyLeap());
        });
        public static event hook_FixedUpdate FixedUpdate { add => fixedUpdate.Add(value); remove => fixedUpdate.Remove(value); }
    }

    public static class ExitSkyLeap
    {
        public delegate void orig_OnEnter(ES.BrotherMonster.ExitSkyLeap self);
        public delegate void hook_OnEnter(orig_OnEnter orig, ES.BrotherMonster.ExitSkyLeap self);
        internal static readonly Hook<orig_OnEnter, hook_OnEnter> onEnter = new Hook<orig_OnEnter, hook_OnEnter>(self => { });
        public static event hook_OnEnter OnEnter { add => onEnter.Add(value); remove => onEnter.Remove(value); }
    }

    public static class UltExitState
    {
        public delegate void orig_OnExit(ES.BrotherMonster.UltExitState self);
        public delegate void hook_OnExit(orig_OnExit orig, ES.BrotherMonster.UltExitState self);
        internal static readonly Hook<orig_OnExit, hook_OnExit> onExit = new Hook<orig_OnExit, hook_OnExit>(self => { });
        public static event hook_OnExit OnExit { add => onExit.Add(value); remove => onExit.Remove(value); }
    }

    public static class SpellChannelEnterState
    {
        public delegate void orig_OnExit(ES.BrotherMonster.SpellChannelEnterState self);
        public delegate void hook_OnExit(orig_OnExit orig, ES.BrotherMonster.SpellChannelEnterState self);
        internal static readonly Hook<orig_OnExit, hook_OnExit> onExit = new Hook<orig_OnExit, hook_OnExit>(self => { });
        public static event hook_OnExit OnExit { add => onExit.Add(value); remove => onExit.Remove(value); }
    }

    public static class FistSlam
    {
        // The fist slam costs its user that fraction of its health.
        public delegate void orig_OnEnter(ES.BrotherMonster.FistSlam self);
        public delegate void hook_OnEnter(orig_OnEnter orig, ES.BrotherMonster.FistSlam self);
        internal static readonly Hook<orig_OnEnter, hook_OnEnter> onEnter = new Hook<orig_OnEnter, hook_OnEnter>(self => self.characterBody.healthComponent.health *= 1f - ES.BrotherMonster.FistSlam.healthCostFraction);
        public static event hook_OnEnter OnEnter { add => onEnter.Add(value); remove => onEnter.Remove(value); }
    }
}

namespace On.EntityStates.BrotherMonster.Weapon
{
    public static class FireLunarShards
    {
        // The authority fires one shard along its aim.
        public delegate void orig_OnEnter(ES.BrotherMonster.Weapon.FireLunarShards self);
        public delegate void hook_OnEnter(orig_OnEnter orig, ES.BrotherMonster.Weapon.FireLunarShards self);
        /// <summary>
        /// maxSpread and the spread scales are not applied here, unlike the game, which spreads the
        /// shard's aim.
        /// </summary>
        internal static readonly Hook<orig_OnEnter, hook_OnEnter> onEnter = new Hook<orig_OnEnter, hook_OnEnter>(self =>
        {
            if (!self.isAuthority) return;
            var aimRay = self.GetAimRay();
            R.Projectile.ProjectileManager.instance.FireProjectile(ES.BrotherMonster.Weapon.FireLunarShards.projectilePrefab, aimRay.origin, Quaternion.LookRotation(aimRay.direction),
                self.gameObject, self.characterBody.damage * self.damageCoefficient, 0f, self.characterBody.RollCrit(), R.DamageColorIndex.Default, null, -1f);
        });
        public static event hook_OnEnter OnEnter { add => onEnter.Add(value); remove => onEnter.Remove(value); }
    }
}

namespace On.EntityStates.Missions.BrotherEncounter
{
    public static class BrotherEncounterBaseState
    {
        public delegate void orig_OnEnter(ES.Missions.BrotherEncounter.BrotherEncounterBaseState self);
        public delegate void hook_OnEnter(orig_OnEnter orig, ES.Missions.BrotherEncounter.BrotherEncounterBaseState self);
        internal static readonly Hook<orig_OnEnter, hook_OnEnter> onEnter = new Hook<orig_OnEnter, hook_OnEnter>(self => { });
        public static event hook_OnEnter OnEnter { add => onEnter.Add(value); remove => onEnter.Remove(value); }
    }
}

namespace On.EntityStates.Headstompers
{
    public static class HeadstompersFall
    {
        // The stomp's blast damages every living body of another team within its radius.
        public delegate void orig_DoStompExplosionAuthority(ES.Headstompers.HeadstompersFall self);
        public delegate void hook_DoStompExplosionAuthority(orig_DoStompExplosionAuthority orig, ES.Headstompers.HeadstompersFall self);
        internal static readonly Hook<orig_DoStompExplosionAuthority, hook_DoStompExplosionAuthority> doStompExplosionAuthority = new Hook<orig_DoStompExplosionAuthority, hook_DoStompExplosionAuthority>(self =>
        {
            float damage = self.body.damage * (ES.Headstompers.HeadstompersFall.minimumDamageCoefficient + ES.Headstompers.HeadstompersFall.maximumDamageCoefficient) / 2f;
            foreach (var victim in R.CharacterBody.instancesList.ToList())
                if (victim && victim.master && victim.master.teamIndex != self.body.master.teamIndex && Vector3.Distance(victim.corePosition, self.body.footPosition) <= ES.Headstompers.HeadstompersFall.blastRadius)
                    victim.healthComponent.TakeDamage(damage);
        });
        public static event hook_DoStompExplosionAuthority DoStompExplosionAuthority { add => doStompExplosionAuthority.Add(value); remove => doStompExplosionAuthority.Remove(value); }
    }
}

namespace On.EntityStates.Treebot.TreebotFlower
{
    public static class TreebotFlower2Projectile
    {
        public delegate void orig_OnEnter(ES.Treebot.TreebotFlower.TreebotFlower2Projectile self);
        public delegate void hook_OnEnter(orig_OnEnter orig, ES.Treebot.TreebotFlower.TreebotFlower2Projectile self);
        internal static readonly Hook<orig_OnEnter, hook_OnEnter> onEnter = new Hook<orig_OnEnter, hook_OnEnter>(self => { });
        public static event hook_OnEnter OnEnter { add => onEnter.Add(value); remove => onEnter.Remove(value); }
    }
}
