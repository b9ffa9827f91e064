/*
 * Hooks the console's command runner to add two server-side chat debug commands, "/where" and
 * "/hurtme", typed through the "say" command. They apply only while a run is active, the artifact
 * is enabled and the debug config entry is on. Each matched command is handled and then swallowed
 * by returning without calling orig, so its text never reaches chat. Every other command, and
 * every command when any gate is off, goes straight to the original handler.
 */
using RoR2;
using R2API;
using UnityEngine.Networking;

namespace SaxtonHale
{
    public static class ChatCommands
    {
        public static void AttachHooks()
        {
            On.RoR2.Console.RunCmd += (orig, self, sender, commandName, list) =>
            {
                // Checking the run artifact manager for null first keeps the artifact lookup from
                // running outside a run, for example in the lobby console.
                if (RunArtifactManager.instance != null && RunArtifactManager.instance.IsArtifactEnabled(Main.SaxtonHale.artifactIndex) && Main.enableDebugCommands.Value)
                {

                    if (commandName.Equals("say", System.StringComparison.OrdinalIgnoreCase))
                    {
                        // A client that is not the server passes "say" on without checking it; the
                        // server checks the commands.
                        if (!NetworkServer.active)
                        {
                            orig.Invoke(self, sender, commandName, list);
                            return;
                        }

                        // The first argument is the chat text; lower-casing it makes the prefixes
                        // match in any case, so "/WHERE now" still counts as "/where".
                        string text = list[0].ToLower();

                        if (text.StartsWith("/where"))
                        {
                            // The sender's body can be absent, for example while dead, hence the
                            // check before reading its position.
                            CharacterBody body = sender.networkUser.masterController.master.GetBody();
                            if (body) Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                            {
                                baseToken = body.corePosition.x.ToString() + ", " +
                                body.corePosition.y.ToString() + ", " +
                                body.corePosition.z.ToString()
                            });
                            return;
                        }
                        else if (text.StartsWith("/hurtme"))
                        {
                            CharacterBody body = sender.networkUser.masterController.master.GetBody();
                            // Sets health to zero directly rather than dealing damage.
                            if (body) body.healthComponent.health = 0f;
                            return;
                        }
                    }
                    orig.Invoke(self, sender, commandName, list);
                }
                else
                {
                    orig.Invoke(self, sender, commandName, list);
                }
            };
        }
    }
}
