// Stand-in for Unity's AssetBundle, in this stand-in's own small format: a zip archive whose
// entry "X.png" is a Texture2D and a Sprite named X, "X.txt" a TextAsset named X, and "X.json" a
// prefab GameObject named X, described as
//   {"name":"X","components":[{"type":"SpriteBundle","fields":{"sprites":["a","b"]}}],"children":[]}
// where a component is named by its class, and a field of type Sprite or Texture2D (or a list or
// array of them) takes asset names of the same bundle; other fields take plain JSON values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public sealed class AssetBundle : Object
    {
        readonly List<string> entryNames = new List<string>();
        readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

        /// <summary>
        /// Loads at once, so the request is already done on return, unlike Unity, which finishes it
        /// over later frames; a missing or unreadable file gives a null bundle after the error log.
        /// </summary>
        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            AssetBundle bundle = File.Exists(path) ? FromBytes(File.ReadAllBytes(path)) : null;
            if (bundle == null) Debug.LogError("Unable to open archive file: " + path);
            return new AssetBundleCreateRequest { assetBundle = bundle, done = true };
        }

        public static AssetBundle LoadFromFile(string path) { return LoadFromFileAsync(path).assetBundle; }

        internal static AssetBundle FromBytes(byte[] bytes)
        {
            try
            {
                AssetBundle bundle = new AssetBundle();
                List<(string, string)> prefabs = new List<(string, string)>();
                using (ZipArchive zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry e in zip.Entries.Where(e => e.Name.Length > 0))
                    {
                        string key = e.FullName.ToLowerInvariant();
                        string n = Path.GetFileNameWithoutExtension(e.Name);
                        string ext = Path.GetExtension(e.Name).ToLowerInvariant();
                        byte[] content;
                        using (Stream s = e.Open())
                        using (MemoryStream ms = new MemoryStream())
                        {
                            s.CopyTo(ms);
                            content = ms.ToArray();
                        }
                        bundle.entryNames.Add(key);
                        // Each image also yields a Sprite named after its file, which Unity
                        // bundles give only for textures imported as sprites.
                        if (ext == ".png" || ext == ".jpg")
                        {
                            Texture2D tex = new Texture2D(2, 2) { name = n };
                            tex.LoadImage(content);
                            Sprite sp = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                            sp.name = n;
                            bundle.assets[key] = tex;
                            bundle.sprites[n] = sp;
                        }
                        else if (ext == ".json")
                        {
                            prefabs.Add((key, System.Text.Encoding.UTF8.GetString(content)));
                        }
                        else
                        {
                            bundle.assets[key] = new TextAsset(content) { name = n };
                        }
                    }
                }
                // Prefabs are built only after every entry is read, so sprite names in their
                // fields can refer to images anywhere in the zip.
                foreach ((string key, string json) in prefabs) bundle.assets[key] = bundle.BuildPrefab(JObject.Parse(json), null);
                return bundle;
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        GameObject BuildPrefab(JObject desc, Transform parent)
        {
            GameObject go = GameObject.CreateAsset((string)desc["name"] ?? "GameObject");
            if (parent != null) go.transform.SetParent(parent, false);
            foreach (JObject comp in desc["components"]?.Children<JObject>() ?? Enumerable.Empty<JObject>())
            {
                Type type = FindType((string)comp["type"]);
                if (type == null)
                {
                    Debug.LogWarning("AssetBundle: unknown component " + comp["type"]);
                    continue;
                }
                Component c = type == typeof(Transform) || type == typeof(RectTransform) ? go.transform : go.AddComponent(type);
                foreach (JProperty field in (comp["fields"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                {
                    SetMember(c, field.Name, field.Value);
                }
            }
            foreach (JObject child in desc["children"]?.Children<JObject>() ?? Enumerable.Empty<JObject>())
            {
                BuildPrefab(child, go.transform);
            }
            return go;
        }

        static Type FindType(string name)
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .FirstOrDefault(t => (t.Name == name || t.FullName == name) && typeof(Component).IsAssignableFrom(t));
        }

        void SetMember(object target, string memberName, JToken value)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                FieldInfo f = t.GetField(memberName, flags);
                if (f != null) { f.SetValue(target, Convert(value, f.FieldType)); return; }
                PropertyInfo p = t.GetProperty(memberName, flags);
                if (p != null && p.CanWrite) { p.SetValue(target, Convert(value, p.PropertyType)); return; }
            }
            Debug.LogWarning("AssetBundle: no member " + memberName + " on " + target.GetType().Name);
        }

        object Convert(JToken value, Type type)
        {
            if (type == typeof(Sprite)) return FindSprite((string)value);
            if (type == typeof(Texture2D) || type == typeof(Texture)) return FindSprite((string)value)?.texture;
            if (type.IsArray && typeof(Object).IsAssignableFrom(type.GetElementType()))
            {
                Array arr = Array.CreateInstance(type.GetElementType(), value.Count());
                int i = 0;
                foreach (JToken item in value) arr.SetValue(Convert(item, type.GetElementType()), i++);
                return arr;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) && typeof(Object).IsAssignableFrom(type.GetGenericArguments()[0]))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (JToken item in value) list.Add(Convert(item, type.GetGenericArguments()[0]));
                return list;
            }
            return value.ToObject(type);
        }

        Sprite FindSprite(string n)
        {
            if (n == null) return null;
            if (sprites.TryGetValue(n, out Sprite sp)) return sp;
            Debug.LogWarning("AssetBundle: no sprite named " + n);
            return null;
        }

        public string[] GetAllAssetNames() { return entryNames.ToArray(); }

        /// <summary>By the entry's path as GetAllAssetNames gives it, or by the asset's name.</summary>
        public Object LoadAsset(string n)
        {
            if (n == null) return null;
            string key = n.ToLowerInvariant();
            if (assets.TryGetValue(key, out Object found)) return found;
            return assets.Values.FirstOrDefault(a => string.Equals(a.name, n, StringComparison.OrdinalIgnoreCase));
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            if (typeof(T) == typeof(Sprite)) return sprites.Values.Cast<T>().ToArray();
            return assets.Values.OfType<T>().ToArray();
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                // Only flags objects as destroyed; nothing is freed, unlike Unity, which releases
                // their memory.
                foreach (Object a in assets.Values) a.destroyed = true;
                foreach (Sprite s in sprites.Values) s.destroyed = true;
            }
            destroyed = true;
        }
    }
}
