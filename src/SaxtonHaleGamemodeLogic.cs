/*
 * Turns a stage into a boss round: the next stage is forced to the moon or void arena, one player
 * is picked to take over the arena boss's body, and the rest fight them as survivors. Every hook
 * here is attached by AttachHooks and mostly acts only while the gamemode artifact is on, with the
 * natural-rounds option changing which hooks apply. The static fields carry state between hooks:
 * phase gates which hooks act, the boss pose is captured before the boss body is replaced, and the
 * point table decides who becomes the boss. Changes to phase are sent to clients with SyncPhase.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine.SceneManagement;

namespace SaxtonHale
{
    /// <summary>
    /// Logic for the custom gamemode.
    /// </summary>
    public static class SaxtonHaleGamemodeLogic
    {
        /// <summary>
        /// A dictionary of < userId, points >
        /// </summary>
        public static Dictionary<int, int> halePointKeeper = new Dictionary<int, int>();

        /// <summary>
        /// List of network players
        /// </summary>
        public static List<NetworkUser> networkUsers = new List<NetworkUser>(NetworkUser.readOnlyInstancesList);

        /// <summary>
        /// Pose of the arena boss's body as it started; becomeBoss spawns the chosen player's boss
        /// body at this spot and facing.
        /// </summary>
        public static Vector3 bossPosition = Vector3.zero;

        public static Quaternion bossRotation = Quaternion.identity;

        public static UnityEngine.Random random = new UnityEngine.Random();

        /// <summary>
        /// Round progress, sent to clients through SyncPhase. It is 0 after an arena stage is
        /// picked and 1 once a player has become the boss. The game-over check also needs 3, and
        /// clients react to 2.
        /// </summary>
        public static int phase = 0;

        /// <summary>
        /// Cleared when a new arena stage is picked, and set in OnFixedUpdate once exactly one
        /// survivor remains.
        /// </summary>
        public static bool hasLastSurvivorPopped = false;

        public static void AttachHooks()
        {
            // The vanilla choice runs first and is then overwritten, so the arena replaces
            // whatever stage was picked.
            On.RoR2.Run.PickNextStageScene += (orig, self, choices) =>
            {
                orig(self, choices);
                //Check to see if the gamemode is enabled.  If so the next stage becomes the boss arena.
                if (RunArtifactManager.instance.IsArtifactEnabled(Main.SaxtonHale.artifactIndex) && !Main.naturalRounds.Value)
                {
                    // Only the server resets the round; clients learn the new phase from the
                    // SyncPhase message.
                    if (!NetworkServer.active) return;
                    phase = 0;
                    new SyncPhase(phase).Send(NetworkDestination.Clients);
                    hasLastSurvivorPopped = false;
                    // The integer Range excludes its upper bound, so this yields 0 or 1. With
                    // useVoidArena on, about half of the rounds go to voidraid; with it off, both
                    // cases pick the moon.
                    int chosen = UnityEngine.Random.Range(0,2);
                    switch(chosen)
                    {
                        case 0:
                            self.nextStageScene = SceneCatalog.GetSceneDefFromSceneName("moon");
                            break;
                        case 1:
                            self.nextStageScene = SceneCatalog.GetSceneDefFromSceneName(Main.useVoidArena.Value ? "voidraid" : "moon");
                            break;
                    }
                }
            };
            /// <summary>
            /// Turn off podding.
            /// </summary>
            On.RoR2.Stage.Start += (orig, self) =>
            {
                // The flag is cleared before the original Start runs, so players are placed at the
                // spawn point rather than dropped in pods.
                if (RunArtifactManager.instance.IsArtifactEnabled(Main.SaxtonHale.artifactIndex) && !Main.naturalRounds.Value) self.usePod = false;
                orig(self);
            };
            /// <summary>
            /// Make players spawn in the boss arena.
            /// </summary>
            On.RoR2.Stage.GetPlayerSpawnTransform += (orig, self) =>
            {
                if (RunArtifactManager.instance.IsArtifactEnabled(Main.SaxtonHale.artifactIndex) && !Main.naturalRounds.Value)
                {
                    if (SceneManager.GetActiveScene().name == "moon")
                    {
                        // A new GameObject is created on every call and destroyed at the end of the frame;
                        // the caller reads its transform at once as the spawn point.
                        GameObject spawn = new GameObject();
                        System.Random ran = new System.Random();
                        // Next(-1, 1) returns -1 or 0, so x is 137 or 138 and z is -27 or -26,
                        // giving players slightly different spawn spots.
                        spawn.transform.position = new Vector3(138 + ran.Next(-1,1), 504, -26 + ran.Next(-1, 1));
                        UnityEngine.Object.Destroy(spawn);
                        return spawn.transform;
                    }
                    else if(SceneManager.GetActiveScene().name == "voidraid")
                    {
                        GameObject spawn = new GameObject();
                        System.Random ran = new System.Random();
                        spawn.transform.position = new Vector3(-6.5f + ran.Next(-1, 1), 31, -177 + ran.Next(-1, 1));
                        UnityEngine.Object.Destroy(spawn);
                        return spawn.transform;
                    }
                }
                // Other scenes, and runs with the gamemode off, use the vanilla spawn point.
                return orig(self);
            };
            /// <summary>
            /// Change respawn code to :
            /// - Assign the survivors items.
            /// - Set the team levels.
            /// </summary>
            On.RoR2.Stage.RespawnCharacter += (orig, self, master) =>
            {
                if (RunArtifactManager.instance.IsArtifactEnabled(Main.SaxtonHale.artifactIndex) && !Main.naturalRounds.Value)
                {
                    // Only masters with no equipment get the loadout. GiveItems also hands out
                    // equipment, so a player who already got the loadout is not given a second set
                    // of items on a later respawn.
                    if (master.inventory.GetEquipmentIndex().Equals(EquipmentIndex.None)) GiveItems(master);
                }
                orig(self, master);
                // Team levels are set after the original respawn, so the configured player and
                // boss levels hold whatever the respawn did.
                if (RunArtifactManager.instance.IsArtifactEnabled(Main.SaxtonHale.artifactIndex) && !Main.naturalRounds.Value)
                {
                    TeamManager.instance.SetTeamLevel(TeamIndex.Player, (uint)Main.playerLevel.Value);
                    TeamManager.instance.SetTeamLevel(TeamIndex.Monster, (uint)Main.bossLevel.Value);
                }
            };
            On.RoR2.CharacterMaster.OnBodyStart += (orig, self, body) =>
            {
                orig(self, body);
                if (RunArtifactManager.instance.IsArtifactEnabled(Main.SaxtonHale.artifactIndex))
                {
                    // This matches only an AI-controlled Mithrix or first-phase Voidling body, and
                    // only in phase 0. The boss body that becomeBoss later spawns belongs to a
                    // player and fails the player-controlled check, and phase 1 blocks any further
                    // takeover.
                    if ((self.bodyPrefab == BodyCatalog.FindBodyPrefab("BrotherBody") || self.bodyPrefab == BodyCatalog.FindBodyPrefab("MiniVoidRaidCrabBodyPhase1")) && !self.GetBody().isPlayerControlled && phase == 0)
                    {
                        if (NetworkServer.active)
                        {
                            // The pose and the boss group are read from the body before
                            // DestroyBody removes it.
                            bossPosition = body.corePosition;
                            bossRotation = body.coreTransform.rotation;
                            BossGroup bossGroup = BossGroup.FindBossGroup(body);
                            self.DestroyBody();
                            CharacterMaster bossMaster;
                            //Set the boss.
                            if (Main.naturalRounds.Value)
                            {
                                    // In natural rounds there are no points; any player master is
                                    // picked at random, with equal odds.
                                    System.Random rand = new System.Random();
                                    List<CharacterMaster> characterMasters = new List<CharacterMaster>();
                                    for (int i = 0; i < PlayerCharacterMasterController.instances.Count; i++)
                                    {
                                        characterMasters.Add(PlayerCharacterMasterController.instances[i].master);
                                    }
                                    bossMaster = characterMasters[rand.Next(0, characterMasters.Count)];
                            }
                            else
                            {
                                List<NetworkUser> users = new List<NetworkUser>();
                                users.AddRange(NetworkUser.readOnlyInstancesList);
                                //Increment everyone.
                                foreach (NetworkUser user in users)
                                {
                                    // Every connected user gains 10 points per boss pick. A user
                                    // not seen before starts at 10. Keys are the Unity instance
                                    // IDs of the NetworkUser objects.
                                    if (halePointKeeper.ContainsKey(user.GetInstanceID()))
                                    {
                                        halePointKeeper[user.GetInstanceID()] = halePointKeeper[user.GetInstanceID()] + 10;
                                    }
                                    else halePointKeeper[user.GetInstanceID()] = 10;
                                }
                                //Search for the one with the most points.
                                List<NetworkUser> winners = new List<NetworkUser>();
                                // Starting at -1 means the first user always becomes the leader.
                                // Users tied with the leader are added, and a higher score
                                // replaces the list.
                                int cur = -1;
                                foreach (NetworkUser user in users)
                                {
                                    if(halePointKeeper[user.GetInstanceID()] == cur)
                                    {
                                        //Append
                                        winners.Add(user);
                                    }
                                    else if(halePointKeeper[user.GetInstanceID()] > cur)
                                    {
                                        winners.Clear();
                                        winners.Add(user);
                                        cur = halePointKeeper[user.GetInstanceID()];
                                    }
                                }
                                //Pick a random winner
                                System.Random rand = new System.Random();
                                // Example: if last round's boss A was reset to 0 and B holds 10,
                                // the increment makes A 10 and B 20, so B is chosen. If both held
                                // 20, either could be picked.
                                var winner = winners[rand.Next(0, winners.Count)];

                                //Set their points to 0.
                                halePointKeeper[winner.GetInstanceID()] = 0;

                                bossMaster = winner.master;
                            }
                            //Set their inventory.
                            bossMaster.inventory.CopyItemsFrom(new Inventory());
                            bossMaster.inventory.SetEquipmentIndex(EquipmentIndex.None);
                            bossMaster.inventory.GiveItem(RoR2Content.Items.AdaptiveArmor, 1);
                            // The boss gets 4 BoostHp stacks per other player. For example, with 4
                            // players the boss gets 12 stacks, and a solo boss gets none.
                            bossMaster.inventory.GiveItem(RoR2Content.Items.BoostHp, 4 * (PlayerCharacterMasterController.instances.Count - 1));
                            //make sure they don't die from falling out of bounds
                            bossMaster.inventory.GiveItem(RoR2Content.Items.TeleportWhenOob, 1);
                            becomeBoss(bossMaster);
                            // Adding the new boss to the original boss's squad lets the arena's
                            // boss group track the player boss.
                            bossGroup.combatSquad.AddMember(bossMaster);
                            // Phase 1 stops this takeover from running again and enables the
                            // OnFixedUpdate check.
                            phase = 1;
                            new SyncPhase(phase).Send(NetworkDestination.Clients);
                        }
                    }
                }
            };
            On.RoR2.CharacterMaster.OnBodyDeath += (orig, self, body) =>
            {
                orig(self, body);
                if (RunArtifactManager.instance.IsArtifactEnabled(Main.SaxtonHale.artifactIndex))
                {
                    // Once the round has ended, later deaths end nothing.
                    if (!NetworkServer.active || GameOverController.instance) return;
                    // Only player-controlled masters are counted. Boss players are on the Monster
                    // team and survivors on the Player team.
                    int bossesRemaining = 0;
                    int survivorsAlive = 0;
                    int bossesDead = 0;
                    for (int i = 0; i < PlayerCharacterMasterController.instances.Count; i++)
                    {
                        if (!PlayerCharacterMasterController.instances[i].master.IsDeadAndOutOfLivesServer() && PlayerCharacterMasterController.instances[i].master.teamIndex == TeamIndex.Monster)
                        {
                            bossesRemaining++;
                        }
                        if(PlayerCharacterMasterController.instances[i].master.IsDeadAndOutOfLivesServer() && PlayerCharacterMasterController.instances[i].master.teamIndex == TeamIndex.Monster)
                        {
                            bossesDead++;
                        }
                        if (!PlayerCharacterMasterController.instances[i].master.IsDeadAndOutOfLivesServer() && PlayerCharacterMasterController.instances[i].master.teamIndex == TeamIndex.Player)
                        {
                            survivorsAlive++;
                        }
                    }
                    // The round ends when every boss player is dead, at least one died, and the
                    // phase is 3. It also ends when no survivors are left while a boss player
                    // still lives.
                    if((bossesRemaining == 0 && (bossesDead != 0 && phase == 3)) || (survivorsAlive == 0 && bossesRemaining > 0))
                    {
                        //The run has ended.  If all survivors are dead, Mithrix win, and if mithrix is dead, the survivors win.

                        int survivorsRemaining = 0;
                        for (int i = 0; i < PlayerCharacterMasterController.instances.Count; i++)
                        {
                            if (!PlayerCharacterMasterController.instances[i].master.IsDeadAndOutOfLivesServer() && PlayerCharacterMasterController.instances[i].master.teamIndex == TeamIndex.Player)
                            {
                                survivorsRemaining++;
                            }
                        }

                        // A game-over controller is spawned for both outcomes, with the same
                        // StandardLoss report. Only the chat message differs.
                        GameObject gameObject = UnityEngine.Object.Instantiate<GameObject>(UnityEngine.Resources.Load<GameObject>("Prefabs/NetworkedObjects/GameOverController"));
                        GameOverController component = gameObject.GetComponent<GameOverController>();
                        component.SetRunReport(RunReport.Generate(Run.instance, RoR2Content.GameEndings.StandardLoss));
                        NetworkServer.Spawn(gameObject);
                        component.CallRpcClientGameOver();
                        // This recount equals survivorsAlive, so a zero count means the boss side
                        // won.
                        if (survivorsRemaining == 0)
                        {
                            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "Mithrix has slain the survivors!  The players lose!" });
                        }
                        else
                        {
                            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "Mithrix has been slain!  The players win!" });
                            for (int i = 0; i < PlayerCharacterMasterController.instances.Count; i++)
                            {
                                if (!PlayerCharacterMasterController.instances[i].master.IsDeadAndOutOfLivesServer() && PlayerCharacterMasterController.instances[i].master.teamIndex == TeamIndex.Player)
                                {
                                    // Survivors still alive at a boss defeat become invincible, so
                                    // they cannot die after the round has ended.
                                    PlayerCharacterMasterController.instances[i].master.GetBody().AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                                }
                            }
                        }
                    }
                }
            };
            On.RoR2.Run.OnFixedUpdate += (orig, self) =>
            {
                orig(self);
                // Nothing runs until a player has become the boss.
                if (phase == 0)
                {
                    return;
                }
                CharacterMaster lastSurvivor = null;
                int survivorsRemaining = 0;
                for (int i = 0; i < PlayerCharacterMasterController.instances.Count; i++)
                {
                    if (!PlayerCharacterMasterController.instances[i].master.IsDeadAndOutOfLivesServer() && PlayerCharacterMasterController.instances[i].master.teamIndex == TeamIndex.Player)
                    {
                        lastSurvivor = PlayerCharacterMasterController.instances[i].master;
                        survivorsRemaining++;
                    }
                }
                // A lone surviving survivor gets the FullCrit buff. The check runs on every fixed
                // update while the condition holds.
                if(survivorsRemaining == 1)
                {
                    hasLastSurvivorPopped = true;
                    lastSurvivor.GetBody().AddBuff(RoR2Content.Buffs.FullCrit);
                }
            };
        }

        /// <summary>
        /// Change the boss body to the assigned thing instantiated.
        /// Currently just sets to mithrix.
        /// </summary>
        static private void becomeBoss(CharacterMaster character)
        {
            // Any body the chosen player already has is killed and removed before the boss body is
            // spawned.
            if (character.GetBody() != null)
            {
                character.GetBody().healthComponent.Suicide(null, null, DamageType.Generic);
                character.DestroyBody();
            }
            // The team, the body prefab and the boss flag are set before SpawnBody, because the
            // new body is built from the master's current settings.
            character.teamIndex = TeamIndex.Monster;
            determineBoss(character);
            character.isBoss = true;
            character.SpawnBody(bossPosition, bossRotation);
            //Boss must not be frozen!
            character.GetBodyObject().GetComponent<SetStateOnHurt>().canBeFrozen = false;
        }

        static private void determineBoss(CharacterMaster character)
        {
            // With index fixed at 0, the boss is always Mithrix.
            int index = 0;
            switch (index)
            {
                case 0:
                    character.bodyPrefab = BodyCatalog.FindBodyPrefab("BrotherBody");
                    //Just to make him not die
                    character.inventory.GiveItem(RoR2.RoR2Content.Items.FallBoots,1);
                    // Mithrix gets the Meteor equipment. This also means a later RespawnCharacter
                    // call sees equipment and skips the survivor loadout for him.
                    character.inventory.SetEquipmentIndex(RoR2Content.Equipment.Meteor.equipmentIndex);
                    break;
                case 1:
                    //This will make the crab move faster.
                    BodyCatalog.FindBodyPrefab("MiniVoidRaidCrabBodyPhase3").gameObject.GetComponent<NetworkIdentity>().localPlayerAuthority = true;
                    character.bodyPrefab = BodyCatalog.FindBodyPrefab("MiniVoidRaidCrabBodyPhase3");
                    break;
            }
        }

        /// <summary>
        /// Fixed survivor loadout, added to whatever the master already holds. It is called only
        /// from RespawnCharacter, for masters without equipment.
        /// </summary>
        static private void GiveItems(CharacterMaster character)
        {
            character.inventory.GiveItem(RoR2Content.Items.Syringe,6);
            character.inventory.GiveItem(RoR2Content.Items.Hoof, 8);
            character.inventory.GiveItem(RoR2Content.Items.SprintBonus, 2);
            character.inventory.GiveItem(RoR2Content.Items.BossDamageBonus, 6);
            character.inventory.GiveItem(RoR2Content.Items.BleedOnHit, 2);
            character.inventory.GiveItem(RoR2Content.Items.EnergizedOnEquipmentUse, 1);
            character.inventory.GiveItem(RoR2Content.Items.Seed, 2);
            character.inventory.GiveItem(RoR2Content.Items.HealOnCrit, 2);
            character.inventory.GiveItem(RoR2Content.Items.HealWhileSafe, 5);
            character.inventory.GiveItem(RoR2Content.Items.Mushroom, 2);
            character.inventory.GiveItem(RoR2Content.Items.SprintArmor, 1);
            character.inventory.GiveItem(RoR2Content.Items.AlienHead, 1);
            // Setting CritOnUse is what lets the equipment check in RespawnCharacter skip later
            // respawns.
            character.inventory.SetEquipmentIndex(RoR2.RoR2Content.Equipment.CritOnUse.equipmentIndex);
        }
    }
}
