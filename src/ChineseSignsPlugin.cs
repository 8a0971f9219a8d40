/*
 * Swaps material textures for images from a "textures" folder beside the plugin, picking each
 * image by a name-to-file map read once at startup. Awake loads the map, hooks scene loads and
 * starts an endless two-second loop, and each scene load adds two passes, at 0.5 s and 2 s. Every
 * pass sweeps renderers' shared materials and then all materials, replacing any main texture whose
 * name is a map key. Loaded images are cached per original texture object, so a successful load is
 * not repeated.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace H3VRChineseSigns
{
    [BepInPlugin("local.h3vr.chinesesigns", "H3VR Chinese Signs", "1.3.0")]
    public class ChineseSignsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Original texture name to file name inside the texture folder; a later line with the same
        /// name overwrites an earlier one.
        /// </summary>
        private readonly Dictionary<string, string> _map = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by texture object, not name, so two textures sharing a name each get their own
        /// loaded copy.
        /// </summary>
        private readonly Dictionary<Texture2D, Texture2D> _repl = new Dictionary<Texture2D, Texture2D>();

        private string _textureDir;

        private void Awake()
        {
            _textureDir = Path.Combine(Path.GetDirectoryName(Info.Location), "textures");
            LoadMap();
            SceneManager.sceneLoaded += OnSceneLoaded;
            StartCoroutine(ReplaceLoop());
        }

        private void LoadMap()
        {
            var mapPath = Path.Combine(Path.GetDirectoryName(Info.Location), "texture_map.txt");
            if (File.Exists(mapPath))
            {
                var lines = File.ReadAllLines(mapPath);
                for (int i = 0; i < lines.Length; i++)
                {
                    var line = lines[i].Trim();
                    // Blank lines and "#" lines are skipped. A line like "sign_a | sign_a_zh.png"
                    // maps "sign_a" to "sign_a_zh.png". The split is at the first bar, and a line
                    // with no bar or a leading bar is ignored.
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    var bar = line.IndexOf('|');
                    if (bar <= 0) continue;
                    _map[line.Substring(0, bar).Trim()] = line.Substring(bar + 1).Trim();
                }
            }
            Debug.Log("[H3VR_ChineseSigns] loaded " + _map.Count + " texture mappings");
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            StartCoroutine(ReplaceAfterDelay());
        }

        private IEnumerator ReplaceAfterDelay()
        {
            // Only this first pass logs its counts; later passes stay quiet.
            yield return new WaitForSeconds(0.5f);
            ReplaceTextures(true);
            yield return new WaitForSeconds(1.5f);
            ReplaceTextures(false);
        }

        private IEnumerator ReplaceLoop()
        {
            while (true)
            {
                yield return new WaitForSeconds(2.0f);
                ReplaceTextures(false);
            }
        }

        private void ReplaceTextures(bool logScan)
        {
            // The map is still loaded, but without this folder every pass does nothing.
            if (!Directory.Exists(_textureDir))
                return;

            var renderers = Resources.FindObjectsOfTypeAll<Renderer>();
            int matched = 0, replaced = 0;

            if (renderers != null)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    var r = renderers[i];
                    if (r == null) continue;

                    var mats = r.sharedMaterials;
                    if (mats == null) continue;
                    for (int j = 0; j < mats.Length; j++)
                    {
                        var m = mats[j];
                        if (m == null) continue;

                        var tex = m.mainTexture as Texture2D;
                        // A swapped-in texture is named with "_zh" appended, so it no longer
                        // matches a key and later passes skip that material.
                        if (tex == null || !_map.ContainsKey(tex.name))
                            continue;
                        matched++;

                        var repl = GetReplacement(tex);
                        if (repl != null)
                        {
                            m.mainTexture = repl;
                            m.SetTexture("_MainTex", repl);
                            replaced++;
                        }
                    }
                }
            }

            // This second sweep reaches materials not on any renderer. Materials swapped in the
            // first sweep fail the name check here, so they are not counted twice.
            var allMats = Resources.FindObjectsOfTypeAll<Material>();
            if (allMats != null)
            {
                for (int i = 0; i < allMats.Length; i++)
                {
                    var m = allMats[i];
                    if (m == null) continue;
                    var tex = m.mainTexture as Texture2D;
                    if (tex == null || !_map.ContainsKey(tex.name)) continue;
                    matched++;
                    var repl = GetReplacement(tex);
                    if (repl != null)
                    {
                        m.mainTexture = repl;
                        m.SetTexture("_MainTex", repl);
                        replaced++;
                    }
                }
            }
            if (logScan)
                Debug.Log("[H3VR_ChineseSigns] scan: " + (renderers == null ? 0 : renderers.Length)
                    + " renderers, matched=" + matched + ", replaced=" + replaced + ", cached=" + _repl.Count);
        }

        /// <summary>
        /// Checks the cache first, then the map, then the file. A missing mapping, a missing file,
        /// an undecodable image or an exception returns null without caching, so that texture is
        /// retried on every later pass.
        /// </summary>
        private Texture2D GetReplacement(Texture2D orig)
        {
            Texture2D cached;
            if (_repl.TryGetValue(orig, out cached))
                return cached;

            string targetName;
            if (!_map.TryGetValue(orig.name, out targetName))
                return null;

            var path = Path.Combine(_textureDir, targetName);
            if (!File.Exists(path))
                return null;

            try
            {
                var bytes = File.ReadAllBytes(path);
                // The 2x2 size is only a starting size, because LoadImage resizes the texture to
                // the decoded image.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!tex.LoadImage(bytes))
                {
                    Destroy(tex);
                    return null;
                }
                tex.name = orig.name + "_zh";
                tex.wrapMode = orig.wrapMode;
                tex.filterMode = orig.filterMode;
                tex.anisoLevel = orig.anisoLevel;
                // Uploads the pixels without recomputing mipmaps and keeps the texture readable.
                tex.Apply(false, false);
                // Copies of originals destroyed since, as by a scene unload, are freed and dropped.
                foreach (var dead in new List<Texture2D>(_repl.Keys))
                    if (dead == null) { Destroy(_repl[dead]); _repl.Remove(dead); }
                _repl[orig] = tex;
                Debug.Log("[H3VR_ChineseSigns] created replacement for " + orig.name + " (" + tex.width + "x" + tex.height + ")");
                return tex;
            }
            catch (System.Exception ex)
            {
                Debug.LogError("[H3VR_ChineseSigns] failed to load " + orig.name + ": " + ex.Message);
                return null;
            }
        }
    }
}
