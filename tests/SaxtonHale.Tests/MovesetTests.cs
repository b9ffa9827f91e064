/*
 * Tests how the boss's attack and movement states change from phase to phase. Each test starts a
 * round, spawns the arena boss, drives one or more states through Host.Enter, and reads either
 * ProjectileManager.instance.firedProjectiles or static tuning fields. Host.Kill on the boss is
 * the way the tests step phases forward: after spawning the boss is in phase one, one kill gives
 * phase two and a second gives phase three, as RoundTests asserts. The fired list and the static
 * fields such as HoldSkyLeap.duration are shared state, so tests clear the list or record a field
 * before acting.
 */
using System.Linq;
using EntityStates.BrotherMonster;
using EntityStates.BrotherMonster.Weapon;
using EntityStates.Headstompers;
using EntityStates.Treebot.TreebotFlower;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace SaxtonHale.Tests
{
    public class MovesetTests
    {
        /// <summary>
        /// Local +Z; rotation * forward turns a fired projectile's rotation into its flight
        /// direction.
        /// </summary>
        static readonly Vector3 forward = new Vector3(0, 0, 1);

        [Fact]
        public void PhaseOneSlamsFireBallsRoundTheCircleAndPhaseTwoSlamsAFanAndAPillar()
        {
            Host.NewRound(2);
            var boss = Host.SpawnArenaBoss();
            // The aim is tilted upward, yet the expected directions below are flat: ball zero is
            // expected along (1, 0, 0), so only the horizontal part of the aim counts.
            boss.GetBody().GetComponent<InputBank>().aimDirection = new Vector3(1, 0.5f, 0);
            var machine = Host.Enter(boss, new WeaponSlam());
            // Three ticks are run, but the total expected is six, the same number as the Ball
            // Amount = 6 default.
            for (int i = 0; i < 3; i++) machine.FixedUpdate();
            var fired = ProjectileManager.instance.firedProjectiles;
            Assert.Equal(6, fired.Count);
            // Ball i is expected 60 * i degrees round the vertical axis from the flat aim: i = 1
            // gives 60, i = 5 gives 300, so the six are evenly spread. Each uses FistSlam's wave
            // prefab at four times the body damage.
            for (int i = 0; i < 6; i++)
            {
                Assert.Equal((FistSlam.waveProjectilePrefab, boss.GetBody().damage * 4), (fired[i].projectilePrefab, fired[i].damage));
                Host.AssertNear(Quaternion.AngleAxis(60 * i, Vector3.up) * new Vector3(1, 0, 0), fired[i].rotation * forward);
            }

            // Emptied so that only phase two's projectiles are counted below.
            fired.Clear();
            // The first kill moves the boss into phase two, where the slam is a fan plus a pillar
            // instead of a ring.
            Host.Kill(boss);
            Host.Enter(boss, new WeaponSlam()).FixedUpdate();
            var waves = fired.Where(f => f.projectilePrefab == WeaponSlam.waveProjectilePrefab).ToList();
            Assert.Equal(WeaponSlam.waveProjectileCount, waves.Count);
            // At least one wave of the fan must fly along +Z to within 1e-4.
            Assert.Contains(waves, f => Vector3.Distance(f.rotation * forward, forward) < 1e-4f);
            Assert.Single(fired, f => f.projectilePrefab == WeaponSlam.pillarProjectilePrefab);
        }

        [Fact]
        public void DisabledGameplayChangesLeaveTheMovesetAlone()
        {
            // Both statics are set to known values first, so the equality checks at the end prove
            // that nothing rewrote them while the flag was on.
            HoldSkyLeap.duration = 3f;
            FistSlam.healthCostFraction = 0.05f;
            Host.With(Main.disableMithrixGameplayChanges, true, () =>
            {
                Host.NewRound(2);
                var boss = Host.SpawnArenaBoss();
                Host.Enter(boss, new WeaponSlam()).FixedUpdate();
                Host.Enter(boss, new FireLunarShardsHurt());
                Host.Enter(boss, new HoldSkyLeap()).FixedUpdate();
                Host.Enter(boss, new FistSlam());
            });
            // One projectile in total across all four states. With the changes on, the slam alone
            // fires six and the hurt shards fire six.
            Assert.Single(ProjectileManager.instance.firedProjectiles);
            Assert.Equal(3f, HoldSkyLeap.duration);
            Assert.Equal(0.05f, FistSlam.healthCostFraction);
        }

        [Fact]
        public void LeapsAreShortUntilPhaseThreeAndPhaseTwoLeapsGiveTheUlt()
        {
            Host.NewRound(2);
            var boss = Host.SpawnArenaBoss();
            // Recorded before any leap, because entering HoldSkyLeap rewrites this static and
            // phase three must restore it.
            float original = HoldSkyLeap.duration;
            // In phase one the leap shortens the duration to 0.2.
            Host.Enter(boss, new HoldSkyLeap()).FixedUpdate();
            Assert.Equal(0.2f, HoldSkyLeap.duration);

            Host.Kill(boss);
            var special = boss.GetBody().GetComponent<SkillLocator>().special;
            // In phase two, exiting a leap swaps the special slot to
            // UltChannelState.replacementSkillDef.
            var machine = Host.Enter(boss, new ExitSkyLeap());
            Assert.Same(UltChannelState.replacementSkillDef, special.skillDef);
            // After the ult exits and a new leap starts, the special slot is expected to hold no
            // skill.
            machine.SetState(new UltExitState());
            machine.SetState(new HoldSkyLeap());
            Assert.Null(special.skillDef);

            Host.Kill(boss);
            // Phase three leaps put the recorded duration back.
            Host.Enter(boss, new HoldSkyLeap()).FixedUpdate();
            Assert.Equal(original, HoldSkyLeap.duration);
        }

        [Fact]
        public void HurtShardsFireFiveExtraShardsOnTheAuthority()
        {
            Host.NewRound(2);
            var boss = Host.SpawnArenaBoss();
            // On the authority the hurt shards state fires six shards, which is one more than
            // five. The plain FireLunarShards state fires a single one.
            Host.Enter(boss, new FireLunarShardsHurt());
            Assert.Equal(6, ProjectileManager.instance.firedProjectiles.Count);
            ProjectileManager.instance.firedProjectiles.Clear();
            Host.Enter(boss, new FireLunarShards());
            Assert.Single(ProjectileManager.instance.firedProjectiles);
        }

        [Fact]
        public void TheChannelClearsSkillsTheFistCostsNothingAndTheHurtBodyNeverSprints()
        {
            Host.NewRound(2);
            var boss = Host.SpawnArenaBoss();
            var body = boss.GetBody();
            // The channel clears the utility and special slots. FistSlam entered from it has a
            // zero health cost, so health stays at 100.
            Host.Enter(boss, new SpellChannelEnterState()).SetState(new FistSlam());
            Assert.Null(body.GetComponent<SkillLocator>().utility);
            Assert.Null(body.GetComponent<SkillLocator>().special);
            Assert.Equal((0f, 100f), (FistSlam.healthCostFraction, body.healthComponent.health));

            // Two kills take the boss to phase three, where it has the hurt body. That body's
            // Update must turn sprinting off.
            Host.Kill(boss);
            Host.Kill(boss);
            body = boss.GetBody();
            body.isSprinting = true;
            body.Update();
            Assert.False(body.isSprinting);
            // A bare body with no master must update without throwing, because the test fails on
            // any exception.
            new GameObject("Pot").AddComponent<CharacterBody>().Update();
        }

        [Fact]
        public void FromPhaseTwoDeadPlayersReturnAsExplodersEverySixtySeconds()
        {
            // Four players: the boss plus two of the others who die while the round is still in
            // phase one.
            var players = Host.NewRound(4);
            var boss = Host.SpawnArenaBoss();
            var dead = players.Where(m => m != boss).Take(2).ToList();
            dead.ForEach(Host.Kill);
            // The clock is set by hand. At 1014, after the boss has been killed into phase two,
            // the dead are still out; at 1016 both are back.
            UnityEngine.Time.time = 1000f;
            Run.instance.OnFixedUpdate();
            Host.Kill(boss);
            UnityEngine.Time.time = 1014f;
            Run.instance.OnFixedUpdate();
            Assert.All(dead, m => Assert.True(m.IsDeadAndOutOfLivesServer()));

            UnityEngine.Time.time = 1016f;
            Run.instance.OnFixedUpdate();
            Assert.All(dead, m =>
            {
                // Each returned player is expected to be a LunarExploderBody on the monster team,
                // with AffixLunar, 8 BoostHp and 12 BoostDamage, alive, and within 6 units of the
                // boss.
                Assert.Equal((BodyCatalog.FindBodyPrefab("LunarExploderBody"), TeamIndex.Monster, RoR2Content.Equipment.AffixLunar.equipmentIndex, false),
                    (m.bodyPrefab, m.teamIndex, m.inventory.GetEquipmentIndex(), m.IsDeadAndOutOfLivesServer()));
                Assert.Equal((8, 12), (m.inventory.GetItemCount(RoR2Content.Items.BoostHp), m.inventory.GetItemCount(RoR2Content.Items.BoostDamage)));
                Assert.InRange(Vector3.Distance(m.GetBody().corePosition, boss.GetBody().corePosition), 0f, 6f);
            });
        }

        [Fact]
        public void WithMoonPillarsPhaseTwoRaisesTheEncountersPillars()
        {
            // Host.Encounter hands back the pillar object so its active state, and its first
            // child's, can be read after the phase change.
            var pillars = Host.Encounter();
            Host.With(Main.doMoonPillars, true, () =>
            {
                Host.NewRound(2);
                Host.Kill(Host.SpawnArenaBoss());
            });
            Assert.True(pillars.activeSelf);
            Assert.True(pillars.transform.GetChild(0).gameObject.activeSelf);
        }

        [Fact]
        public void TheBossStompsForNoDamageAndOthersStompForTheirDamage()
        {
            var players = Host.NewRound(2);
            var boss = Host.SpawnArenaBoss();
            var survivor = players.Single(m => m != boss).GetBody();
            survivor.transform.position = boss.GetBody().footPosition;
            // The boss's stomp must leave these static coefficients unchanged, so they are
            // recorded first.
            var coefficients = (HeadstompersFall.minimumDamageCoefficient, HeadstompersFall.maximumDamageCoefficient);
            // The survivor stands at the boss's feet, so it is inside the blast; its health
            // staying at 100 means the boss's stomp deals no damage.
            Stomp(boss.GetBody());
            Assert.Equal(100f, survivor.healthComponent.health);
            Assert.Equal(coefficients, (HeadstompersFall.minimumDamageCoefficient, HeadstompersFall.maximumDamageCoefficient));
            Stomp(survivor);
            // A survivor's stomp on the boss deals real damage.
            Assert.True(boss.GetBody().healthComponent.health < 100f);
        }

        /// <summary>
        /// Sets the state on the body's state machine before calling the explosion, so the state is
        /// attached to that body when it fires.
        /// </summary>
        static void Stomp(CharacterBody body)
        {
            var fall = new HeadstompersFall();
            body.GetComponent<EntityStateMachine>().SetState(fall);
            fall.DoStompExplosionAuthority();
        }

        [Fact]
        public void TheFlowerIsShortPastPhaseZero()
        {
            Host.NewRound(1);
            // With no boss spawned the phase is still zero, so entering the flower leaves the
            // duration unchanged. Setting the phase to 1 makes it 1.5.
            float duration = TreebotFlower2Projectile.duration;
            new TreebotFlower2Projectile().OnEnter();
            Assert.Equal(duration, TreebotFlower2Projectile.duration);
            SaxtonHaleGamemodeLogic.phase = 1;
            new TreebotFlower2Projectile().OnEnter();
            Assert.Equal(1.5f, TreebotFlower2Projectile.duration);
        }
    }
}
