/*
 * Creates the gamemode's artifact definition at startup, turns two embedded images into its
 * selected and deselected icons, registers it with R2API, and stores it in Main.SaxtonHale so
 * every hook can test whether the artifact is on through its artifactIndex.
 */
using R2API;
using RoR2;
using System;
using System.IO;
using UnityEngine;

namespace SaxtonHale
{
    internal class Artifacts
    {

        public static void RegisterArtifacts()
        {
            ArtifactDef saxtonHaleArtifact = ScriptableObject.CreateInstance<ArtifactDef>();
            saxtonHaleArtifact.cachedName = "SaxtonHaleArtifact";
            saxtonHaleArtifact.nameToken = "Saxton Hale Gamemode";
            saxtonHaleArtifact.descriptionToken = "Play the Saxton Hale gamemode.";
            saxtonHaleArtifact.smallIconDeselectedSprite = LoadSprite(Properties.Resources.SaxtonHaleDisabled);
            saxtonHaleArtifact.smallIconSelectedSprite = LoadSprite(Properties.Resources.SaxtonHaleEnabled);

            ContentAddition.AddArtifactDef(saxtonHaleArtifact);
            // Replaces the placeholder instance from Main's field initializer, so the hooks
            // compare against the registered definition.
            Main.SaxtonHale = saxtonHaleArtifact;
        }

        private static Sprite LoadSprite(byte[] resourceBytes)
        {
            if (resourceBytes == null)
            {
                throw new ArgumentNullException("resourceBytes");
            }
            // 128x128 is only an initial size; LoadImage resizes the texture to the image's own
            // size, which is why the rect below reads width and height after loading.
            var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            ImageConversion.LoadImage(texture, resourceBytes, false);
            // A pivot of (1,1) puts the sprite's origin at its top-right corner.
            return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(1f, 1f));
        }
    }
}
