/*
 * Reworks the final boss fight while the artifact is on, driven by SaxtonHaleGamemodeLogic.phase.
 * When a player-controlled BrotherBody dies in phase 1 it is respawned at the boss position and
 * phase becomes 2; a death in phase 2 respawns it as BrotherHurtBody with phase 3; each change is
 * sent to clients as SyncPhase. Hooks on the boss's entity states add extra slam waves, shorten
 * the sky-leap hold before phase 3, add shard volleys and waive the fist slam's health cost. From
 * phase 2 on, dead players are periodically revived as lunar exploder minions. The hooks share
 * static state: a slam latch, the original leap duration and the encounter's child locator.
 */
using EntityStates;
using EntityStates.BrotherMonster;
using EntityStates.BrotherMonster.Weapon;
using EntityStates.Headstompers;
using EntityStates.Missions.BrotherEncounter;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace SaxtonHale
{
    public static class MithrixChanges
    {
        /// <summary>
        /// One-shot latch: cleared when a slam state is entered and set on the first FixedUpdate
        /// after its blast, so each slam adds its extra projectiles exactly once.
        /// </summary>
        private static bool slamFired = false;
        /// <summary>
        /// Multiplier on the body's damage for each phase-1 ball, so a body with 20 damage fires
        /// balls of 80.
        /// </summary>
        private static int ballDamage = 4;
        /// <summary>
        /// Taken from the encounter state; doMithrixChecks uses it to find the moon's blocking
        /// pillars.
        /// </summary>
        public static ChildLocator childLoc;
        private static List<itemSet> exploderItems = new List<itemSet>();
        private static List<itemSet> golemItems = new List<itemSet>();
        /// <summary>
        /// -1 means "not yet captured"; the first sky-leap FixedUpdate stores the game's own
        /// duration here so the hook can restore it later.
        /// </summary>
        private static float defaultDuration = -1;
        /// <summary>
        /// Time.time of the last exploder wave; the run hook fires a new wave once this is more
        /// than 60 seconds old.
        /// </summary>
        public static float mithrixMinionTimer = -1;

        /// <summary>
        /// Pairs an item with the stack count given to each spawned minion.
        /// </summary>
        public class itemSet
        {
            public ItemDef itemDef;
            public int amount;
            public itemSet(ItemDef item, int num)
            {
                itemDef = item;
                amount = num;
            }
        }

        public static void AttachHooks()
        {
            // Fills the minion item lists once, before any hook can spawn minions.
            addMinionItems();
            On.EntityStates.BrotherMonster.WeaponSlam.OnEnter += (orig, self) =>
            {
                orig.Invoke(self);
                if (RunArtifactManager.instance.IsArtifactEnabled(Main.SaxtonHale.artifactIndex))
                {
                    // Clearing the latch here arms the extra burst in FixedUpdate for this slam.
                    slamFired = false;
                }
            };
            On.EntityStates.BrotherMonster.WeaponSlam.FixedUpdate += (orig, self) =>
            {
                orig.Invoke(self);
                if (RoR2.RunArtifactManager.instance.IsArtifactEnabled(Main.SaxtonHale.artifactIndex) && NetworkServer.active)
                {
                    // hasDoneBlastAttack turns true once the game's own slam blast has gone off,
                    // so the extra projectiles follow it.
                    if (self.hasDoneBlastAttack)
                    {
                        if (self.modelTransform && !slamFired)
                            {
                                slamFired = true;
                                // The phase-1 ring is skipped when the config disables the boss
                                // gameplay changes; the phase-2 burst below has no such check.
                                if (SaxtonHaleGamemodeLogic.phase == 1 && !Main.disableMithrixGameplayChanges.Value)
                                {
                                    // Example: with 6 balls the step is 60 degrees, so balls leave
                                    // at 0, 60, 120, 180, 240 and 300 degrees around the aim
                                    // direction.
                                    float angleStep = 360f / Main.ballAmount.Value;
                                    // Flattening the aim onto the horizontal plane keeps the waves
                                    // travelling along the ground even when the boss aims up or
                                    // down.
                                    Vector3 direction = Vector3.ProjectOnPlane(self.inputBank.aimDirection, Vector3.up);
                                    Transform transform = self.FindModelChild(WeaponSlam.muzzleString);
                                    Vector3 position = transform.position;

                                    for (int i = 0; i < Main.ballAmount.Value; i++)
                                    {
                                        Vector3 direction2 = Quaternion.AngleAxis(angleStep * i, Vector3.up) * direction;
                                        ProjectileManager.instance.FireProjectile(FistSlam.waveProjectilePrefab, position, Util.QuaternionSafeLookRotation(direction2), self.gameObject, self.characterBody.damage * ballDamage, FistSlam.waveProjectileForce, Util.CheckRoll(self.characterBody.crit, self.characterBody.master), DamageColorIndex.Default, null, -1f);
                                    }
                                }
                                if (SaxtonHaleGamemodeLogic.phase == 2)
                                {
                                    Transform transform = self.FindModelChild(WeaponSlam.muzzleString);

                                    // Repeats the game's own slam fan; the offset i - count/2
                                    // centres it on the facing direction, so a count of 4 gives
                                    // multipliers -2, -1, 0 and 1 of the step.
                                    float angleStep = WeaponSlam.waveProjectileArc / WeaponSlam.waveProjectileCount;
                                    Vector3 direction = Vector3.ProjectOnPlane(self.characterDirection.forward, Vector3.up);
                                    // Foot position is the fallback origin when the muzzle child
                                    // is missing.
                                    Vector3 position = self.characterBody.footPosition;
                                    if (transform)
                                    {
                                        position = transform.position;
                                    }
                                    for (int i = 0; i < WeaponSlam.waveProjectileCount; i++)
                                    {
                                        Vector3 direction2 = Quaternion.AngleAxis(angleStep * (i - WeaponSlam.waveProjectileCount / 2f), Vector3.up) * direction;
                                        ProjectileManager.instance.FireProjectile(WeaponSlam.waveProjectilePrefab, position, Util.QuaternionSafeLookRotation(direction2), self.gameObject, self.characterBody.damage * WeaponSlam.waveProjectileDamageCoefficient, WeaponSlam.waveProjectileForce, Util.CheckRoll(self.characterBody.crit, self.characterBody.master), DamageColorIndex.Default, null, -1f);
                                    }
                                    // A pillar projectile is also fired once from the same origin.
                                    ProjectileManager.instance.FireProjectile(WeaponSlam.pillarProjectilePrefab, position, Quaternion.identity, self.gameObject, self.characterBody.damage * WeaponSlam.pillarDamageCoefficient, 0f, Util.CheckRoll(self.characterBody.crit, self.characterBody.master), DamageColorIndex.Default, null, -1f);
                                }
                            }
                    }
                }



            };
            On.EntityStates.BrotherMonster.HoldSkyLeap.FixedUpdate += (orig, self) =>
            {
                // Captured before this hook ever changes the static duration, so the stored value
                // is the game's original.
                if (defaultDuration == -1) defaultDuration = HoldSkyLeap.duration;
                orig.Invoke(self);

                if (RoR2.RunArtifactManager.instance.IsArtifactEnabled(Main.SaxtonHale.artifactIndex) && !Main.disableMithrixGameplayChanges.Value)
                {
                    // HoldSkyLeap.duration is a static shared by every instance, so every branch
                    // writes it: 0.2 seconds in phases below 3, otherwise back to the captured
                    // original.
                    if (SaxtonHaleGamemodeLogic.phase < 3){
                        HoldSkyLeap.duration = 0.2f;
                    }
                    else
                        HoldSkyLeap.duration = defaultDuration;
                }
                else
                    HoldSkyLeap.duration = defaultDuration;
            };
            // In phase 2, landing from the sky leap swaps the special slot to the ult replacement
            // skill; the UltExitState hook below removes the same override with the same priority.
            On.EntityStates.BrotherMonster.ExitSkyLeap.OnEnter += (orig, self) =>
            {
                orig.Invoke(self);
                if (RoR2.RunArtifactManager.instance.IsArtifactEnabled(Main.SaxtonHale.artifactIndex) && SaxtonHaleGamemodeLogic.phase == 2)
                {
                    GenericSkill genericSkill = self.skillLocator ? self.skillLocator.special : null;
                    if (genericSkill)
                    {
                        genericSkill.SetSkillOverride(self.outer, EntityStates.BrotherMonster.UltChannelState.replacementSkillDef, GenericSkill.SkillOverridePriority.Contextual);
                    }
                }
            };
            On.EntityStates.BrotherMonster.UltExitState.OnExit += (orig, self) =>
            {
                orig.Invoke(self);
                if (RoR2.RunArtifactManager.instance.IsArtifactEnabled(Main.SaxtonHale.artifactIndex) && SaxtonHaleGamemodeLogic.phase == 2)
                {
                    GenericSkill genericSkill = self.skillLocator ? self.skillLocator.special : null;
                    if (genericSkill)
                    {
                        // Unsetting with the same skill and priority as the ExitSkyLeap hook
                        // undoes exactly that override.
                        genericSkill.UnsetSkillOverride(self.outer, EntityStates.BrotherMonster.UltChannelState.replacementSkillDef, GenericSkill.SkillOverridePriority.Contextual);
                    }
                }
            };
            On.EntityStates.BrotherMonster.Weapon.FireLunarShards.OnEnter += (orig, self) =>
            {
                if (RunArtifactManager.instance.IsArtifactEnabled(Main.SaxtonHale.artifactIndex) && !Main.disableMithrixGameplayChanges.Value)
                {
                    // Only the hurt variant of the shard attack gets the extra volley.
                    if (self is FireLunarShardsHurt)
                    {
                        // Only the authority spawns the volley, so each peer running the state
                        // does not fire its own copy.
                        if (self.isAuthority)
                        {
                            Ray aimRay = self.GetAimRay();
                            Transform transform = self.FindModelChild(FireLunarShards.muzzleString);
                            if (transform)
                            {
                                aimRay.origin = transform.position;
                            }
                            FireProjectileInfo fireProjectileInfo = default(FireProjectileInfo);
                            fireProjectileInfo.position = aimRay.origin;
                            fireProjectileInfo.rotation = Quaternion.LookRotation(aimRay.direction);
                            fireProjectileInfo.crit = self.characterBody.RollCrit();
                            fireProjectileInfo.damage = self.characterBody.damage * self.damageCoefficient;
                            fireProjectileInfo.damageColorIndex = DamageColorIndex.Default;
                            fireProjectileInfo.owner = self.gameObject;
                            fireProjectileInfo.procChainMask = default(ProcChainMask);
                            fireProjectileInfo.force = 0f;
                            fireProjectileInfo.useFuseOverride = false;
                            fireProjectileInfo.useSpeedOverride = false;
                            fireProjectileInfo.target = null;
                            fireProjectileInfo.projectilePrefab = FireLunarShards.projectilePrefab;
                            // Fires 5 extra shards. Each spread is applied to the previous shot's
                            // direction and scaled by 1 + 0.45 × shot, so the factor runs 1, 1.45,
                            // 1.9, 2.35 and 2.8 and the volley widens as it goes.
                            int shot = 0;
                            while (shot < 5)
                            {
                                ProjectileManager.instance.FireProjectile(fireProjectileInfo);
                                aimRay.direction = Util.ApplySpread(aimRay.direction, 0f, self.maxSpread * (1f + 0.45f * shot), self.spreadYawScale * (1f + 0.45f * shot), self.spreadPitchScale * (1f + 0.45f * shot), 0f, 0f);
                                fireProjectileInfo.rotation = Quaternion.LookRotation(aimRay.direction);
                                shot++;
                            }
                        }
                    }
                }

                // Called after the volley so the game's normal shot still fires.
                orig.Invoke(self);
            };
            On.EntityStates.Missions.BrotherEncounter.BrotherEncounterBaseState.OnEnter += (orig, self) =>
            {
                orig.Invoke(self);
                // Kept for the pillar step in doMithrixChecks.
                if (RoR2.RunArtifactManager.instance.IsArtifactEnabled(Main.SaxtonHale.artifactIndex)) childLoc = self.childLocator;
            };

            On.RoR2.CharacterMaster.OnBodyDeath += (orig, self, body) =>
            {
                orig.Invoke(self, body);
                if (RoR2.RunArtifactManager.instance.IsArtifactEnabled(Main.SaxtonHale.artifactIndex))
                {
                    // Only deaths of masters using the boss's first body reach the phase checks.
                    if (self.bodyPrefab == BodyCatalog.FindBodyPrefab("BrotherBody"))
                    {
                        doMithrixChecks(self, body);
                    }
                }
            };

            On.RoR2.CharacterBody.Update += (orig, self) =>
            {
                orig.Invoke(self);
                if (RoR2.RunArtifactManager.instance.IsArtifactEnabled(Main.SaxtonHale.artifactIndex))
                {
                    // Written every frame after orig, so the hurt body can never stay sprinting.
                    if (self.master && self.master.bodyPrefab == BodyCatalog.FindBodyPrefab("BrotherHurtBody"))
                        self.isSprinting = false;
                }
            };

            On.EntityStates.BrotherMonster.SpellChannelEnterState.OnExit += (orig, self) =>
            {
                orig.Invoke(self);
                if (RunArtifactManager.instance.IsArtifactEnabled(Main.SaxtonHale.artifactIndex))
                {
                    // Clears the utility and special slot references on the skill locator once the
                    // channel entry state ends.
                    self.skillLocator.utility = null;
                    self.skillLocator.special = null;
                }
            };

            On.EntityStates.BrotherMonster.FistSlam.OnEnter += (orig, self) =>
            {
                // Set before orig so OnEnter reads a zero health cost for the slam.
                if (RunArtifactManager.instance.IsArtifactEnabled(Main.SaxtonHale.artifactIndex) && !Main.disableMithrixGameplayChanges.Value) FistSlam.healthCostFraction = 0;
                orig.Invoke(self);
            };

            

            On.RoR2.Run.OnFixedUpdate += (orig, self) =>
            {
                orig.Invoke(self);

                // Keyed on phase and the server, not on the artifact, so waves run only once the
                // fight has passed phase 1.
                if (SaxtonHaleGamemodeLogic.phase > 1 && NetworkServer.active)
                {
                    // Example: doMithrixChecks sets the timer to now minus 45, so the first wave
                    // comes about 15 seconds into phase 2 and then every 60 seconds.
                    if (mithrixMinionTimer + 60 < UnityEngine.Time.time)
                    {
                        mithrixMinionTimer = UnityEngine.Time.time;
                        // Exploders get the lunar elite equipment and the exploder item set, with
                        // at most 32 revived per wave.
                        spawnMinions(BodyCatalog.FindBodyPrefab("LunarExploderBody"), RoR2Content.Equipment.AffixLunar.equipmentIndex, exploderItems, 32);
                    }
                }
                
            };

            On.EntityStates.Headstompers.HeadstompersFall.DoStompExplosionAuthority += (orig, self) =>
            {
                // These initial values are only written back when the same condition held before
                // orig, in which case they were replaced by the real coefficients.
                float originalMinDamage = 1f;
                float originalMaxDamage = 1f;
                // Zeroes the game-wide stomp damage coefficients around a boss's stomp explosion,
                // then restores them, so a boss's headstomp deals no damage.
                if (SaxtonHaleGamemodeLogic.phase > 0 && self.body.master.isBoss)
                {
                    originalMinDamage = HeadstompersFall.minimumDamageCoefficient;
                    originalMaxDamage = HeadstompersFall.maximumDamageCoefficient;
                    HeadstompersFall.minimumDamageCoefficient = 0f;
                    HeadstompersFall.maximumDamageCoefficient = 0f;
                }
                orig.Invoke(self);

                if (SaxtonHaleGamemodeLogic.phase > 0 && self.body.master.isBoss)
                {
                    HeadstompersFall.minimumDamageCoefficient = originalMinDamage;
                    HeadstompersFall.maximumDamageCoefficient = originalMaxDamage;
                }
            };
        }

        /// <summary>
        /// Revives dead players as minions for the monster team. The pass count is the player count
        /// capped by hardCap, and each pass rebuilds the list of dead, out-of-lives player masters
        /// and picks one at random. A master revived in an earlier pass is picked again only if it
        /// still counts as dead, and the loop stops as soon as the list is empty.
        /// </summary>
        public static void spawnMinions(GameObject bodyToSpawn, EquipmentIndex equipIndex, List<itemSet> items, int hardCap = 32)
        {
            List<CharacterMaster> outOfLives = new List<CharacterMaster>();

            for (int i = 0; i < PlayerCharacterMasterController.instances.Count; i++)
            {
                if (PlayerCharacterMasterController.instances[i].master.IsDeadAndOutOfLivesServer())
                    outOfLives.Add(PlayerCharacterMasterController.instances[i].master);
            }                 
            

            // outOfLives only ever holds player masters, so the Max here always yields the player
            // count; with 6 players and a cap of 2, 2 passes run.
            int spawnCount = Mathf.Min(Mathf.Max(outOfLives.Count, PlayerCharacterMasterController.instances.Count), hardCap);
            for (int i2 = 0; i2 < spawnCount; i2++)
            {
                List<CharacterMaster> outOfLives2 = new List<CharacterMaster>();

                for (int i = 0; i < PlayerCharacterMasterController.instances.Count; i++)
                {
                    if (PlayerCharacterMasterController.instances[i].master.IsDeadAndOutOfLivesServer())
                        outOfLives2.Add(PlayerCharacterMasterController.instances[i].master);
                }

                System.Random pickRand = new System.Random();

                if (outOfLives2.Count == 0) break;

                CharacterMaster toSpawn = outOfLives2[pickRand.Next(0, outOfLives2.Count)];
                toSpawn.DestroyBody();
                // Copying from a fresh Inventory clears every item before the minion items are
                // given.
                toSpawn.inventory.CopyItemsFrom(new Inventory());
                toSpawn.inventory.SetEquipmentIndex(equipIndex);

                if (items != null) foreach (var item in items)
                {
                        toSpawn.inventory.GiveItem(item.itemDef, item.amount);
                }
                
                toSpawn.teamIndex = TeamIndex.Monster;
                toSpawn.bodyPrefab = bodyToSpawn;

                // Next's upper bound is exclusive, so the x and z offsets each fall between -4 and
                // 3 units of the boss position.
                System.Random spawnRand = new System.Random(UnityEngine.Random.Range(0, int.MaxValue));
                toSpawn.SpawnBody(new Vector3(SaxtonHaleGamemodeLogic.bossPosition.x + spawnRand.Next(-4, 4), SaxtonHaleGamemodeLogic.bossPosition.y, SaxtonHaleGamemodeLogic.bossPosition.z + spawnRand.Next(-4, 4)), SaxtonHaleGamemodeLogic.bossRotation);
            }

        }

        public static void addMinionItems()
        {
            exploderItems.Add(new itemSet(RoR2Content.Items.BoostHp, 8));
            exploderItems.Add(new itemSet(RoR2Content.Items.BoostDamage, 12));
            exploderItems.Add(new itemSet(RoR2Content.Items.TeleportWhenOob, 1));
            golemItems.Add(new itemSet(RoR2Content.Items.TeleportWhenOob, 1));
        }

        /// <summary>
        /// Handles the boss's death while it is player-controlled: in phase 1 it respawns with the
        /// same body and phase goes to 2, and in phase 2 it respawns as BrotherHurtBody and phase
        /// goes to 3. Each respawn happens only on the server, at the stored boss position and
        /// rotation, as a boss that cannot be frozen.
        /// </summary>
        public static void doMithrixChecks(CharacterMaster master, CharacterBody body)
        {
            if (master.bodyPrefab == BodyCatalog.FindBodyPrefab("BrotherBody") && master.GetBody().isPlayerControlled && SaxtonHaleGamemodeLogic.phase == 1)
            {
                if (NetworkServer.active)
                {
                    master.DestroyBody();
                    master.isBoss = true;
                    master.SpawnBody(SaxtonHaleGamemodeLogic.bossPosition, SaxtonHaleGamemodeLogic.bossRotation);
                    master.GetBodyObject().GetComponent<SetStateOnHurt>().canBeFrozen = false;

                    // With more than 4 players, up to 2 dead players are revived as lunar golems
                    // at the start of phase 2.
                    if (PlayerCharacterMasterController.instances.Count > 4) spawnMinions(BodyCatalog.FindBodyPrefab("LunarGolemBody"), RoR2Content.Equipment.AffixLunar.equipmentIndex, golemItems, 2);
                    
                    // Backdates the timer by 45 seconds so the first exploder wave follows 15
                    // seconds later.
                    mithrixMinionTimer = UnityEngine.Time.time - 45;

                    SaxtonHaleGamemodeLogic.phase = 2;
                    if (Main.doMoonPillars.Value)
                    {
                        // Turns on the pillar group and each of its children, because the group
                        // itself being active does not re-enable children that are switched off.
                        GameObject blockingPillars = childLoc.FindChild("BlockingPillars").gameObject;
                        if (!blockingPillars) return;
                        blockingPillars.SetActive(true);
                        for (int i = 0; i < blockingPillars.transform.childCount; i++)
                        {
                            blockingPillars.transform.GetChild(i).gameObject.SetActive(true);
                        }
                    }

                    // Clients learn the new phase only through this message, which is sent after
                    // the pillar step.
                    new SyncPhase(SaxtonHaleGamemodeLogic.phase).Send(NetworkDestination.Clients);
                }
            }
            else if (master.bodyPrefab == BodyCatalog.FindBodyPrefab("BrotherBody") && master.GetBody().isPlayerControlled && SaxtonHaleGamemodeLogic.phase == 2)
            {
                if (NetworkServer.active)
                {
                    master.DestroyBody();
                    // Swaps the prefab before respawning, so phase 3 uses the hurt body that the
                    // sprint and shard hooks target.
                    master.bodyPrefab = BodyCatalog.FindBodyPrefab("BrotherHurtBody");
                    master.isBoss = true;
                    master.SpawnBody(SaxtonHaleGamemodeLogic.bossPosition, SaxtonHaleGamemodeLogic.bossRotation);
                    master.GetBodyObject().GetComponent<SetStateOnHurt>().canBeFrozen = false;

                    SaxtonHaleGamemodeLogic.phase = 3;
                    new SyncPhase(SaxtonHaleGamemodeLogic.phase).Send(NetworkDestination.Clients);
                }
            }
        }
    }
}
