/*
 * Checks that starting a round leaves the config file holding each listed default setting. It also
 * checks that the artifact sits in the catalog under its cached name with 128 by 128 small icons,
 * and that a phase message sent to clients is captured once.
 */
using System.IO;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using Xunit;

namespace SaxtonHale.Tests
{
    public class LoadingTests
    {
        [Fact]
        public void LoadingWritesTheSettingsAndRegistersTheArtifactAndThePhaseMessage()
        {
            Host.NewRound(1);
            string config = File.ReadAllText(Host.ConfigPath);
            foreach (var setting in new[] { "Natural Rounds = false", "Do Moon Pillars = false", "Use Void Arena = true", "Disable Mithrix Gameplay Changes = false",
                "Player Level = 20", "Boss Level = 36", "Ball Amount = 6", "Enable Debug Commands = false" })
                Assert.Contains(setting, config);
            Assert.Equal("SaxtonHaleArtifact", Main.SaxtonHale.cachedName);
            Assert.Same(Main.SaxtonHale, ArtifactCatalog.GetArtifactDef(Main.SaxtonHale.artifactIndex));
            foreach (var icon in new[] { Main.SaxtonHale.smallIconSelectedSprite, Main.SaxtonHale.smallIconDeselectedSprite })
                Assert.Equal((128f, 128f), (icon.rect.width, icon.rect.height));
            // Assert.Single on received means the one send yields exactly one captured message on
            // the client record that Host.Client returns.
            Assert.Single(Host.Client(() => new SyncPhase(1).Send(NetworkDestination.Clients)).received);
        }
    }
}
