using System.IO;
using System.Linq;
using UnityEngine;

namespace GarraDex.Assets.Public
{
    /// <summary>
    /// Loads an effect's material from its library bundle: the one saved for the platform uploads
    /// default to, else any saved one. The bundle is unloaded again, keeping the material.
    /// </summary>
    public static class EffectAssetLoader
    {
        public static Material LoadEffectMaterial(string effectId)
        {
            if (string.IsNullOrWhiteSpace(effectId)) return null;
            ContentLibrary.Initialize(Application.persistentDataPath);
            string path = ContentLibrary.Instance.GetEffectPath(effectId, LibraryRoutes.DetectPlatform());
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                path = ContentLibrary.Instance.GetEffectPath(effectId, null);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;

            AssetBundle bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null) return null;
            Material material = bundle.LoadAllAssets<Material>().FirstOrDefault();
            bundle.Unload(false);
            return material;
        }
    }
}
