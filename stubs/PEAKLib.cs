// Stand-in for PEAKLib.Core, a modding library that no registry serves: loads a plug-in's bundle, kept as a plain text file, beside its assembly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PEAKLib.Core
{
    public static class BundleLoader
    {
        public static void LoadBundleAndContentsWithName(BaseUnityPlugin plugin, string fileName, Action<PeakBundle> onLoaded) =>
            onLoaded(new PeakBundle(Path.Combine(Path.GetDirectoryName(plugin.GetType().Assembly.Location)!, fileName)));
    }

    /// <summary>
    /// The assets of a bundle file, one a line:
    /// "material NAME.mat SHADER [PROPERTY=VALUE ...]" (a value with commas is a vector),
    /// "prefab NAME.prefab MATERIAL.mat ..." (a renderer with those material slots and a blank mesh),
    /// "child NAME.prefab CHILD MATERIAL.mat ..." (a child of that prefab, likewise) and "texture NAME.png".
    /// </summary>
    public class PeakBundle
    {
        private readonly Dictionary<string, Object> assets = [];

        internal PeakBundle(string path)
        {
            var shaders = new Dictionary<string, Shader>();
            foreach (string[] words in File.ReadAllLines(path).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            {
                if (words.Length < 2 || words[0].StartsWith('#'))
                {
                    continue;
                }

                string name = Path.GetFileNameWithoutExtension(words[1]);
                switch (words[0])
                {
                    case "material":
                        var material = new Material(shaders.TryGetValue(words[2], out Shader shader) ? shader : shaders[words[2]] = new Shader(words[2], false)) { name = name };
                        foreach (string[] property in words[3..].Select(w => w.Split('=')))
                        {
                            float[] values = property[1].Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                            if (values.Length == 1)
                            {
                                material.SetFloat(property[0], values[0]);
                            }
                            else
                            {
                                material.SetVector(property[0], new Vector4(values[0], values[1], values.ElementAtOrDefault(2), values.ElementAtOrDefault(3)));
                            }
                        }

                        assets[words[1]] = material;
                        break;
                    case "prefab":
                        var prefab = new GameObject(name);
                        AddRenderer(prefab, name, words[2..]);
                        prefab.MakeAsset();
                        assets[words[1]] = prefab;
                        break;
                    case "child":
                        var child = new GameObject(words[2]);
                        child.transform.SetParent(((GameObject)assets[words[1]]).transform, false);
                        AddRenderer(child, words[2], words[3..]);
                        child.MakeAsset();
                        break;
                    case "texture":
                        assets[words[1]] = new Texture2D(1, 1) { name = name };
                        break;
                }
            }
        }

        private void AddRenderer(GameObject gameObject, string name, string[] materials)
        {
            gameObject.AddComponent<MeshRenderer>().SetMaterials(materials.Select(m => (Material)assets[m]).ToList());
            gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, subMeshCount = materials.Length };
        }

        public T LoadAsset<T>(string name) where T : Object => assets.GetValueOrDefault(name) as T;
    }
}

namespace PEAKLib.Core.Extensions
{
    public static class ShaderExtensions
    {
        /// <summary>Each material of this object's own renderer takes the loaded shader of the same name.</summary>
        public static void ReplaceShaders(this GameObject gameObject)
        {
            if (gameObject.TryGetComponent(out Renderer renderer))
            {
                foreach (Material material in renderer.sharedMaterials)
                {
                    material.shader = Shader.Find(material.shader.name);
                }
            }
        }
    }
}
