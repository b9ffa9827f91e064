/*
 * Shortens the Rex flower's duration during gamemode rounds by hooking its projectile state.
 */
using UnityEngine;
using On;
using EntityStates.Treebot.TreebotFlower;
using RoR2;

namespace SaxtonHale
{
    internal class SurvivorChanges
    {
        public static void AttachHooks()
        {
            //Survivors are annoying.
            On.EntityStates.Treebot.TreebotFlower.TreebotFlower2Projectile.OnEnter += (orig, self) =>
            {
                orig(self);
                // This writes the shared static duration, so once phase 1 is reached it applies to
                // every later flower.
                if(RunArtifactManager.instance.IsArtifactEnabled(Main.SaxtonHale.artifactIndex) && SaxtonHaleGamemodeLogic.phase > 0) EntityStates.Treebot.TreebotFlower.TreebotFlower2Projectile.duration = 1.5f;
            };
        }
    }
}
