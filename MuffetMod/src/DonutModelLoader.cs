using System;
using System.IO;
using UnityEngine;

namespace MuffetMod;

/// <summary>
/// Loads the inventory icons bundled beside the plugin.
/// </summary>
internal static class DonutModelLoader
{
    /// <summary>
    /// A missing or undecodable PNG gives null and a warning, so the item simply shows no icon.
    /// The sprite covers the whole image with its pivot at the centre.
    /// </summary>
    internal static Sprite LoadIcon(string pngPath)
    {
        if (!File.Exists(pngPath))
        {
            MuffetPlugin.Log.LogWarning("[MuffetIcon] Icon missing: " + pngPath);
            return null;
        }
        try
        {
            // LoadImage replaces the 2x2 placeholder with the PNG's own size.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(pngPath)))
            {
                MuffetPlugin.Log.LogWarning("[MuffetIcon] Icon could not be decoded: " + pngPath);
                return null;
            }
            texture.name = Path.GetFileNameWithoutExtension(pngPath);
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = texture.name;
            return sprite;
        }
        catch (Exception exception)
        {
            MuffetPlugin.Log.LogWarning("[MuffetIcon] Icon failed " + pngPath + ": " + exception.Message);
            return null;
        }
    }
}
