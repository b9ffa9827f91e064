/*
 * Tests the SyncPhase message and the chat debug commands. The phase tests send through
 * Host.Client, apply the result with Host.Receive, and read the static
 * SaxtonHaleGamemodeLogic.phase. The command tests feed a chat line through a new RoR2.Console as
 * a given player's NetworkUser, then read Chat.log or console output. Debug commands only act
 * while Main.enableDebugCommands is on and the server is active; otherwise the text reaches chat
 * unchanged.
 */
using System.Collections.Generic;
using System.IO;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace SaxtonHale.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void APhaseSentByTheServerArrivesOnAClient()
        {
            Host.NewRound(1);
            Host.Receive(Host.Client(() => new SyncPhase(3).Send(NetworkDestination.Clients)));
            Assert.Equal(3, SaxtonHaleGamemodeLogic.phase);
        }

        [Fact]
        public void WithMoonPillarsPhaseTwoOnAClientRaisesThePillars()
        {
            var pillars = Host.Encounter();
            Host.With(Main.doMoonPillars, true, () => Host.Receive(Host.Client(() => new SyncPhase(2).Send(NetworkDestination.Clients))));
            Assert.True(pillars.activeSelf);
            Assert.True(pillars.transform.GetChild(0).gameObject.activeSelf);
        }

        [Fact]
        public void TheHostLeavesItsOwnMessageAlone()
        {
            Host.NewRound(1);
            SaxtonHaleGamemodeLogic.phase = 1;
            // Connection zero is the host's own. Its received count still rises by one, but the
            // phase stays at 1, so the host does not apply its own message.
            int received = NetworkServer.connections[0].received.Count;
            new SyncPhase(3).Send(NetworkDestination.Clients);
            Assert.Equal(received + 1, NetworkServer.connections[0].received.Count);
            Assert.Equal(1, SaxtonHaleGamemodeLogic.phase);
        }

        /// <summary>
        /// Creates a new console each call. The CmdSender carries the player's NetworkUser, so
        /// commands act on that player's body.
        /// </summary>
        static void Run(CharacterMaster sender, string command, string text) =>
            new GameObject("Console").AddComponent<RoR2.Console>().RunCmd(new RoR2.Console.CmdSender { networkUser = sender.GetComponent<NetworkUser>() }, command, new List<string> { text });

        [Fact]
        public void WhereTellsTheSendersPosition()
        {
            var sender = Host.NewRound(1)[0];
            Host.With(Main.enableDebugCommands, true, () => Run(sender, "say", "/where"));
            var position = sender.GetBody().corePosition;
            // The reply is the core position as "x, y, z". The log holds only that line, not the
            // typed "/where".
            Assert.Equal(new[] { $"{position.x}, {position.y}, {position.z}" }, Chat.log);
        }

        [Fact]
        public void HurtMeBringsTheSendersHealthToZero()
        {
            var sender = Host.NewRound(1)[0];
            Host.With(Main.enableDebugCommands, true, () => Run(sender, "say", "/hurtme"));
            Assert.Equal(0f, sender.GetBody().healthComponent.health);
        }

        [Fact]
        public void AClientThatIsNotTheServerPassesSayOnUnchecked()
        {
            var sender = Host.NewRound(1)[0];
            // The server flag is turned off only for this call and restored, because other tests
            // rely on it being true.
            NetworkServer.active = false;
            Host.With(Main.enableDebugCommands, true, () => Run(sender, "say", "/where"));
            NetworkServer.active = true;
            Assert.Equal(new[] { "/where" }, Chat.log);
        }

        [Fact]
        public void OtherWordsAndCommandsGoToTheGame()
        {
            var sender = Host.NewRound(1)[0];
            // Standard output is captured to catch the game's unknown-command message, then
            // restored.
            var output = new StringWriter();
            var console = System.Console.Out;
            System.Console.SetOut(output);
            Host.With(Main.enableDebugCommands, true, () =>
            {
                Run(sender, "say", "hello");
                // "/where" passed as an argument to another command does not trigger the debug
                // reply.
                Run(sender, "help", "/where");
            });
            System.Console.SetOut(console);
            Assert.Equal(new[] { "hello" }, Chat.log);
            Assert.Contains("Unknown command: help", output.ToString());
        }

        [Fact]
        public void WithDebugCommandsOffWhereIsOrdinaryChat()
        {
            // With the flag at its default of off, "/where" is logged as plain chat.
            Run(Host.NewRound(1)[0], "say", "/where");
            Assert.Equal(new[] { "/where" }, Chat.log);
        }
    }
}
