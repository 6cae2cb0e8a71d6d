// Small working replacement of the "x753.More_Suits" plug-in: it turns each moresuits/*.png found under
// the plug-ins folder into a suit unlockable named after the file, with that picture as its texture.
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace MoreSuits
{
    [BepInPlugin("x753.More_Suits", "More Suits", "1.4.3")]
    public partial class MoreSuitsMod : BaseUnityPlugin
    {
        void Awake()
        {
            var rack = StartOfRound.Instance.unlockablesList.unlockables;
            var pictures = Directory.GetFiles(Paths.PluginPath, "*.png", SearchOption.AllDirectories)
                .Where(p => Path.GetFileName(Path.GetDirectoryName(p)).ToLowerInvariant() == "moresuits").OrderBy(p => p);
            foreach (string png in pictures)
            {
                var texture = new Texture2D(2, 2);
                if (!texture.LoadImage(File.ReadAllBytes(png))) { Logger.LogWarning("Suit picture unreadable: " + png); continue; }
                var material = new Material(Shader.Find("HDRP/Lit")) { name = Path.GetFileNameWithoutExtension(png) };
                material.SetTexture("_BaseColorMap", texture);
                rack.Add(new UnlockableItem { unlockableName = Path.GetFileNameWithoutExtension(png), suitMaterial = material });
                Logger.LogInfo("Added suit: " + Path.GetFileNameWithoutExtension(png));
            }
        }
    }
}
