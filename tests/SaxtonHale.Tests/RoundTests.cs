/*
 * Tests the round cycle. This covers the stage pick and arena spawn points, the survivors' loadout
 * and team levels, and picking and spawning the player boss. It also covers phase steps on each
 * boss death, dead players returning as monsters, the last-survivor buff, and the win and loss
 * endings. The phase lives in the static SaxtonHaleGamemodeLogic.phase; where a change is sent to
 * clients, it is checked after Host.Receive.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static RoR2.RoR2Content.Items;

namespace SaxtonHale.Tests
{
    public class RoundTests
    {
        [Fact]
        public void TheNextStageIsAnArenaAndItsPhaseIsResetAndSent()
        {
            Host.NewRound(1);
            // Preset to 3 so that the reset to 0 shows.
            SaxtonHaleGamemodeLogic.phase = 3;
            string stage = null;
            var client = Host.Client(() => stage = Host.PickNextStage());
            Assert.Contains(stage, new[] { "moon", "voidraid" });
            Host.Receive(client);
            Assert.Equal(0, SaxtonHaleGamemodeLogic.phase);
            // Twenty picks with the void arena off must all be "moon"; with it on, either arena
            // may come back.
            Host.With(Main.useVoidArena, false, () => Assert.All(Enumerable.Range(0, 20), _ => Assert.Equal("moon", Host.PickNextStage())));
        }

        [Fact]
        public void TheArenaHasNoPodsAndItsOwnSpawnPoints()
        {
            Host.NewRound(1);
            var stage = new GameObject("Stage").AddComponent<Stage>();
            stage.Start();
            Assert.False(stage.usePod);
            // Each arena has a fixed spawn point. Spawn x and z may be up to 1 below the point,
            // for example x from 137 to 138 on the moon, while y must match exactly.
            foreach (var (scene, point) in new[] { ("moon", new Vector3(138, 504, -26)), ("voidraid", new Vector3(-6.5f, 31, -177)) })
            {
                SceneManager.LoadScene(scene);
                var spawn = stage.GetPlayerSpawnTransform().position;
                Assert.InRange(point.x - spawn.x, 0f, 1f);
                Assert.Equal(point.y, spawn.y);
                Assert.InRange(point.z - spawn.z, 0f, 1f);
            }
            // Any other scene falls back to the stage's own transform.
            SceneManager.LoadScene("golemplains");
            Assert.Same(stage.transform, stage.GetPlayerSpawnTransform());
        }

        [Fact]
        public void SurvivorsGetTheLoadoutOnceAndTheTeamsTheirLevels()
        {
            var survivor = Host.NewRound(1)[0];
            new GameObject("Stage").AddComponent<Stage>().RespawnCharacter(survivor);
            // Pairs of item and expected stack count after a respawn.
            var loadout = new[] { (Syringe, 6), (Hoof, 8), (SprintBonus, 2), (BossDamageBonus, 6), (BleedOnHit, 2), (EnergizedOnEquipmentUse, 1),
                (Seed, 2), (HealOnCrit, 2), (HealWhileSafe, 5), (Mushroom, 2), (SprintArmor, 1), (AlienHead, 1) };
            Assert.All(loadout, stack => Assert.Equal(stack.Item2, survivor.inventory.GetItemCount(stack.Item1)));
            Assert.Equal(RoR2Content.Equipment.CritOnUse.equipmentIndex, survivor.inventory.GetEquipmentIndex());
            // 20 and 36 match the Player Level and Boss Level defaults.
            Assert.Equal(20u, TeamManager.instance.GetTeamLevel(TeamIndex.Player));
            Assert.Equal(36u, TeamManager.instance.GetTeamLevel(TeamIndex.Monster));
        }

        [Fact]
        public void APlayerReplacesTheArenaBoss()
        {
            // Three players. After one becomes the boss, two must still be alive on the player
            // team.
            var players = Host.NewRound(3);
            CharacterMaster boss = null;
            var client = Host.Client(() => boss = Host.SpawnArenaBoss());
            var body = boss.GetBody();
            Assert.True(boss.isBoss);
            Assert.Same(BodyCatalog.FindBodyPrefab("BrotherBody"), boss.bodyPrefab);
            // The boss is placed at (5, 0, 5) and turned 90 degrees about the vertical axis.
            Assert.Equal(new Vector3(5, 0, 5), body.corePosition);
            Assert.Equal(Quaternion.AngleAxis(90, Vector3.up), body.coreTransform.rotation);
            Assert.False(body.GetComponent<SetStateOnHurt>().canBeFrozen);
            Assert.NotNull(BossGroup.FindBossGroup(body));
            // Counts in the order listed: AdaptiveArmor 1, BoostHp 8, TeleportWhenOob 1, FallBoots
            // 1, and no Syringe, which survivors do receive.
            Assert.Equal(new[] { 1, 8, 1, 1, 0 }, new[] { AdaptiveArmor, BoostHp, TeleportWhenOob, FallBoots, Syringe }.Select(boss.inventory.GetItemCount));
            Assert.Equal(RoR2Content.Equipment.Meteor.equipmentIndex, boss.inventory.GetEquipmentIndex());
            Assert.Equal(2, players.Count(m => m.teamIndex == TeamIndex.Player && !m.IsDeadAndOutOfLivesServer()));
            Host.Receive(client);
            Assert.Equal(1, SaxtonHaleGamemodeLogic.phase);
        }

        [Fact]
        public void TheBossRoleRotatesByPoints()
        {
            var players = Host.NewRound(2);
            var first = Host.SpawnArenaBoss();
            // The phase is reset to zero and everyone respawns as a Commando on the player team,
            // so the next spawn picks a boss again, and it must be a different master.
            SaxtonHaleGamemodeLogic.phase = 0;
            foreach (var master in players)
            {
                master.teamIndex = TeamIndex.Player;
                master.bodyPrefab = BodyCatalog.FindBodyPrefab("CommandoBody");
                new GameObject("Stage").AddComponent<Stage>().RespawnCharacter(master);
            }
            Assert.NotSame(first, Host.SpawnArenaBoss());
        }

        [Fact]
        public void NaturalRoundsKeepTheGamesStageAndLoadoutAndPickARandomBoss()
        {
            // With natural rounds on, the stage stays golemplains, no loadout is given, a boss
            // still spawns, and no player's NetworkUser id enters halePointKeeper.
            Host.With(Main.naturalRounds, true, () =>
            {
                var players = Host.NewRound(3);
                Assert.Equal("golemplains", Host.PickNextStage());
                Assert.Equal(0, players[0].inventory.GetItemCount(Syringe));
                Assert.NotNull(Host.SpawnArenaBoss());
                Assert.DoesNotContain(players, m => SaxtonHaleGamemodeLogic.halePointKeeper.ContainsKey(m.GetComponent<NetworkUser>().GetInstanceID()));
            });
        }

        [Fact]
        public void TheBossDiesIntoPhaseTwoThenIntoTheHurtBodyInPhaseThree()
        {
            Host.NewRound(3);
            var boss = Host.SpawnArenaBoss();
            // First kill: phase 2, still BrotherBody. Second kill: phase 3, now BrotherHurtBody.
            // Each time the master is alive and back at (5, 0, 5).
            foreach (var (phase, body) in new[] { (2, "BrotherBody"), (3, "BrotherHurtBody") })
            {
                Host.Receive(Host.Client(() => Host.Kill(boss)));
                Assert.Equal(phase, SaxtonHaleGamemodeLogic.phase);
                Assert.Same(BodyCatalog.FindBodyPrefab(body), boss.bodyPrefab);
                Assert.False(boss.IsDeadAndOutOfLivesServer());
                Assert.Equal(new Vector3(5, 0, 5), boss.GetBody().corePosition);
            }
        }

        [Fact]
        public void WithMoreThanFourPlayersTwoDeadPlayersReturnAsGolems()
        {
            // Six players, three of whom die before the boss's first death; exactly two of those
            // three return as LunarGolemBody.
            var players = Host.NewRound(6);
            var boss = Host.SpawnArenaBoss();
            var dead = players.Where(m => m != boss).Take(3).ToList();
            dead.ForEach(Host.Kill);
            Host.Kill(boss);
            var golems = dead.Where(m => !m.IsDeadAndOutOfLivesServer()).ToList();
            Assert.Equal(2, golems.Count);
            Assert.All(golems, m => Assert.Equal((BodyCatalog.FindBodyPrefab("LunarGolemBody"), TeamIndex.Monster, RoR2Content.Equipment.AffixLunar.equipmentIndex),
                (m.bodyPrefab, m.teamIndex, m.inventory.GetEquipmentIndex())));
        }

        [Fact]
        public void OnlyTheLastSurvivorAfterPhaseZeroGetsFullCrit()
        {
            var players = Host.NewRound(2);
            // With no boss spawned the phase is zero, so the lone survivor gets no FullCrit.
            Host.Kill(players[0]);
            Run.instance.OnFixedUpdate();
            Assert.False(players[1].GetBody().HasBuff(RoR2Content.Buffs.FullCrit));

            players = Host.NewRound(3);
            var boss = Host.SpawnArenaBoss();
            var survivors = players.Where(m => m != boss).Select(m => m.GetBody()).ToList();
            // With a boss and two survivors, nobody has FullCrit until one survivor dies.
            Run.instance.OnFixedUpdate();
            Assert.DoesNotContain(survivors, b => b.HasBuff(RoR2Content.Buffs.FullCrit));
            Host.Kill(survivors[0].master);
            Run.instance.OnFixedUpdate();
            Assert.True(survivors[1].HasBuff(RoR2Content.Buffs.FullCrit));
        }

        [Fact]
        public void TheBossDyingInPhaseThreeIsAWin()
        {
            var players = Host.NewRound(3);
            var boss = Host.SpawnArenaBoss();
            // The third kill, after phase two and phase three, ends the round as a win.
            for (int i = 0; i < 3; i++) Host.Kill(boss);
            var gameOver = GameOverController.instance;
            // A monster dying after the win must not start another ending: the controller and the
            // single chat line stay the same.
            var monster = new GameObject("Monster").AddComponent<CharacterMaster>();
            monster.bodyPrefab = BodyCatalog.FindBodyPrefab("LemurianBody");
            monster.SpawnBody(Vector3.zero, Quaternion.identity);
            Host.Kill(monster);
            Assert.Same(gameOver, GameOverController.instance);
            Assert.Equal(new[] { "Mithrix has been slain!  The players win!" }, Chat.log);
            Assert.All(players.Where(m => m != boss), m => Assert.True(m.GetBody().HasBuff(RoR2Content.Buffs.HiddenInvincibility)));
            AssertGameOver();
        }

        [Fact]
        public void AllSurvivorsDyingIsALoss()
        {
            var players = Host.NewRound(3);
            var boss = Host.SpawnArenaBoss();
            players.Where(m => m != boss).ToList().ForEach(Host.Kill);
            Assert.Equal(new[] { "Mithrix has slain the survivors!  The players lose!" }, Chat.log);
            AssertGameOver();
        }

        static void AssertGameOver()
        {
            // Win and loss are both expected to report StandardLoss as the ending and to set
            // clientGameOver.
            Assert.Same(RoR2Content.GameEndings.StandardLoss, GameOverController.instance.runReport.gameEnding);
            Assert.True(GameOverController.instance.clientGameOver);
        }
    }
}
