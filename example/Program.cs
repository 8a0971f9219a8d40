// Plays the host for a plugins folder: starts its BepInEx plugins as the loader does, shows each
// named texture on a renderer's material and a loose one, loads a scene and runs the clock 3 s.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ChineseSignsHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: example <plugins folder> <texture name>...");
                return 1;
            }

            foreach (var dll in Directory.GetFiles(args[0], "*.dll"))
            {
                foreach (var type in Assembly.LoadFrom(dll).GetTypes())
                {
                    var info = type.GetCustomAttribute<BepInPlugin>();
                    if (info == null || !type.IsSubclassOf(typeof(BaseUnityPlugin))) continue;
                    Console.WriteLine("Loading [" + info.Name + " " + info.Version + "]");
                    new GameObject(info.GUID).AddComponent(type);
                }
            }

            for (int i = 1; i < args.Length; i++)
            {
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = args[i] };
                new Renderer { sharedMaterials = new[] { new Material { mainTexture = tex } } };
                new Material { mainTexture = tex };
            }

            SceneManager.LoadScene("example");
            Time.Advance(3f);
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                Console.WriteLine(m.mainTexture.name + " " + m.mainTexture.width + "x" + m.mainTexture.height);
            return 0;
        }
    }
}
