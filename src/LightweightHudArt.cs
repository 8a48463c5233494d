using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Cytanix
{
    /// <summary>
    /// Sprites for the flight HUDs, read once from the PNGs embedded in this assembly and cached.
    /// A file that is not embedded gives null, and the callers then fall back to plain colours.
    /// </summary>
    internal static class LightweightHudArt
    {
        private static readonly Dictionary<string, Sprite> s_sprites = new Dictionary<string, Sprite>();
        private static Sprite s_whiteSprite;

        /// <summary>
        /// Plain white, so an Image's colour alone decides what it shows.
        /// </summary>
        internal static Sprite WhiteSprite => s_whiteSprite != null
            ? s_whiteSprite
            : s_whiteSprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, Texture2D.whiteTexture.width, Texture2D.whiteTexture.height), new Vector2(0.5f, 0.5f));

        internal static Sprite LoadPanelSprite(string fileName) => LoadSprite(fileName);

        internal static Sprite LoadBarSprite(string fileName) => LoadSprite(fileName);

        private static Sprite LoadSprite(string fileName)
        {
            if (s_sprites.TryGetValue(fileName, out Sprite cached))
                return cached;

            Sprite sprite = null;
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(assembly.GetName().Name + ".icons." + fileName))
            {
                if (stream != null)
                {
                    using MemoryStream buffer = new MemoryStream();
                    stream.CopyTo(buffer);
                    Texture2D texture = new Texture2D(2, 2) { name = fileName };
                    if (texture.LoadImage(buffer.ToArray()))
                        sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                }
            }

            s_sprites[fileName] = sprite;
            return sprite;
        }
    }
}
