using System;
using System.IO;
using H3VRChineseSigns;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace ChineseSigns.Tests;

// The stand-ins' objects and clock are static: one plugin, started at clock 0, serves every test,
// and each test keeps its own texture names and moves the clock on by whole 2 s steps.
public class PluginTests
{
    static readonly byte[] Png = Convert.FromBase64String( // 3x2
        "iVBORw0KGgoAAAANSUhEUgAAAAMAAAACCAYAAACddGYaAAAAC0lEQVR42mNgwAUAABoAAS+Yl6YAAAAASUVORK5CYII=");
    static readonly string Dir = Path.GetDirectoryName(typeof(ChineseSignsPlugin).Assembly.Location);
    static readonly string Textures = Path.Combine(Dir, "textures"), Map = Path.Combine(Dir, "texture_map.txt");
    static readonly StringWriter Log = new();

    static PluginTests()
    {
        // Starting from an empty folder leaves a.png as the only image, so none.png and retry.png
        // are absent at first.
        if (Directory.Exists(Textures)) Directory.Delete(Textures, true);
        Directory.CreateDirectory(Textures);
        File.WriteAllBytes(Path.Combine(Textures, "a.png"), Png);
        // Eight lines are well formed, but "dup" appears twice, so 7 distinct keys remain, the
        // count StartLoadsMap expects.
        File.WriteAllLines(Map, ["# c | a.png", "", "nobar", "| a.png", "dup | none.png", "dup | a.png",
            "loop | a.png", "scene | a.png", "img | a.png", "twin | a.png", "retry | retry.png", "gone | a.png"]);
        // This is set before Start so the plugin's first Debug.Log lines, which the stub prints to
        // Console, are captured.
        Console.SetOut(Log);
        Start();
    }

    static void Start() => new GameObject("plugin").AddComponent(typeof(ChineseSignsPlugin));

    /// <summary>
    /// The Material registers itself in Object.Live, which is where Resources.FindObjectsOfTypeAll
    /// finds it; the Renderer is not kept, but it stays listed because nothing destroys it.
    /// </summary>
    static Material Use(Texture2D texture, bool onRenderer = false)
    {
        var m = new Material { mainTexture = texture };
        if (onRenderer) new Renderer { sharedMaterials = [m] };
        return m;
    }

    static Material Use(string name, bool onRenderer = false) => Use(new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name }, onRenderer);

    [Fact]
    public void StartLoadsMap()
    {
        // Comment, blank, bar-less and leading-bar lines are skipped; the later "dup" line wins.
        Assert.Contains("loaded 7 texture mappings", Log.ToString());
        var dup = Use("dup");
        Time.Advance(2);
        Assert.Equal("dup_zh", dup.mainTexture.name);
        // The map is hidden only while a second plugin instance starts, and is restored before the
        // assert, so later tests still see it.
        File.Move(Map, Map + ".off");
        Start();
        File.Move(Map + ".off", Map);
        Assert.Contains("loaded 0 texture mappings", Log.ToString());
    }

    [Fact]
    public void LoopSwapsEveryTwoSeconds()
    {
        Material onRenderer = Use("loop", true), loose = Use("loop"), unmapped = Use("plain", true);
        // Half a step in, the loose material still holds its own texture; at the full 2 s, both
        // mapped materials are swapped and "plain" is left alone.
        Time.Advance(1);
        Assert.Equal("loop", loose.mainTexture.name);
        Time.Advance(1);
        Assert.Equal("loop_zh loop_zh plain", $"{onRenderer.mainTexture.name} {loose.mainTexture.name} {unmapped.mainTexture.name}");
    }

    [Fact]
    public void SceneLoadLogsPassAtHalfSecond()
    {
        var m = Use("scene", true);
        SceneManager.LoadScene("level");
        Time.Advance(0.5f);
        Assert.Equal("scene_zh", m.mainTexture.name);
        Assert.Contains($"scan: {Resources.FindObjectsOfTypeAll<Renderer>().Length} renderers, matched=1, replaced=1", Log.ToString());
        // This brings the test to a whole 2 s step.
        Time.Advance(1.5f);
    }

    [Fact]
    public void ReplacementIsDecodedAndCachedPerTexture()
    {
        var img = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            { name = "img", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, anisoLevel = 4 };
        // m and sameTexture share one texture and must get the same replacement; twin1 and twin2
        // have separate textures with one name and get separate replacements.
        Material m = Use(img), sameTexture = Use(img), twin1 = Use("twin"), twin2 = Use("twin");
        Time.Advance(2);
        var r = m.mainTexture;
        // 3x2 comes from decoding Png; wrap, filter and aniso match the original's settings.
        Assert.Equal("img_zh 3x2 Clamp Bilinear 4", $"{r.name} {r.width}x{r.height} {r.wrapMode} {r.filterMode} {r.anisoLevel}");
        Assert.Same(r, sameTexture.mainTexture);
        Assert.Equal("twin_zh", twin2.mainTexture.name);
        Assert.NotSame(twin1.mainTexture, twin2.mainTexture);
    }

    [Fact]
    public void FailedLoadIsRetried()
    {
        var m = Use("retry");
        Time.Advance(2);
        // A file that cannot be decoded leaves the name "retry"; once valid bytes are written, the
        // next step replaces it.
        File.WriteAllText(Path.Combine(Textures, "retry.png"), "not an image");
        Time.Advance(2);
        Assert.Equal("retry", m.mainTexture.name);
        File.WriteAllBytes(Path.Combine(Textures, "retry.png"), Png);
        Time.Advance(2);
        Assert.Equal("retry_zh", m.mainTexture.name);
    }

    [Fact]
    public void NoTextureFolderDoesNothing()
    {
        var m = Use("gone", true);
        Directory.Move(Textures, Textures + ".off");
        SceneManager.LoadScene("level");
        // Only output logged after this point is checked, so scan lines from earlier tests are
        // ignored.
        var before = Log.ToString().Length;
        Time.Advance(2);
        Directory.Move(Textures + ".off", Textures);
        Assert.DoesNotContain("scan:", Log.ToString().Substring(before));
        Assert.Equal("gone", m.mainTexture.name);
    }
}
