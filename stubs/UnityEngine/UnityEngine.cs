// Stand-in for the Unity engine: only what the plugin, its tests and its host call. Objects live until
// destroyed, coroutines wait on a clock that only Time.Advance moves, and images decode with StbImageSharp.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();

        public Object() => Live.Add(this);
        public string name { get; set; }
        /// <summary>
        /// Removes at once; Unity delays destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj) => Live.Remove(obj);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public bool LoadImage(byte[] data)
        {
            try { var image = ImageResult.FromMemory(data); width = image.Width; height = image.Height; return true; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Empty here; Unity uploads pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();

        public Texture mainTexture
        {
            get { Texture t; _textures.TryGetValue("_MainTex", out t); return t; }
            set { SetTexture("_MainTex", value); }
        }

        public void SetTexture(string name, Texture value) => _textures[name] = value;
    }

    public class Renderer : Object
    {
        public Material[] sharedMaterials { get; set; }
    }

    public class GameObject : Object
    {
        public GameObject(string name) => this.name = name;

        // Creates the component and calls its Awake, a private one too, as the engine does.
        public MonoBehaviour AddComponent(Type type)
        {
            var component = (MonoBehaviour)Activator.CreateInstance(type);
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public class MonoBehaviour : Object
    {
        public void StartCoroutine(IEnumerator routine) => Time.Resume(routine);
    }

    public static class Time
    {
        private static double _now;
        private static readonly List<KeyValuePair<double, IEnumerator>> Waiting = new List<KeyValuePair<double, IEnumerator>>();

        // Moves the clock on, resuming each waiting coroutine at its due time, earliest first.
        public static void Advance(float seconds)
        {
            var end = _now + seconds;
            KeyValuePair<double, IEnumerator> next;
            while ((next = Waiting.Where(w => w.Key <= end).OrderBy(w => w.Key).FirstOrDefault()).Value != null)
            {
                Waiting.Remove(next);
                _now = next.Key;
                Resume(next.Value);
            }
            _now = end;
        }

        // Runs the routine to its next yield and, unless it has ended, queues it for its due time.
        internal static void Resume(IEnumerator routine)
        {
            // Any yield other than WaitForSeconds, null included, resumes within the same Advance,
            // not on the next frame as in Unity.
            if (routine.MoveNext())
                Waiting.Add(new KeyValuePair<double, IEnumerator>(_now + ((routine.Current as WaitForSeconds)?.Seconds ?? 0), routine));
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode { Single }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        /// <summary>
        /// Raises sceneLoaded at once and destroys nothing, unlike Unity, which completes a Single
        /// load next frame, destroying the old scene's objects.
        /// </summary>
        public static void LoadScene(string sceneName) => sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
    }
}
