/*
 * Each test starts from Engine.Reset, sends console output into a StringWriter so the plugin's log
 * lines can be checked, builds a ship scene, adds the Plugin as the loader does and advances time
 * in half-second frames through Start. xUnit makes a new instance per test, so the constructor and
 * Dispose run around every test. The constructor copies the lanroria bundle's bytes first, and
 * Dispose writes them back, because some tests delete or overwrite that file. Assertions then read
 * material colours, the logo renderers found by name, and the captured log.
 */
using System;
using System.IO;
using System.IO.Compression;
using LanroRia;
using UnityEngine;
using Xunit;

// Starts the plug-in as BepInEx's loader does and runs the stand-in engine's frames.
public class PluginTests : IDisposable
{
    /// <summary>
    /// The exact colour the painted walls must end up with; compared with Assert.Equal, so every
    /// component must match.
    /// </summary>
    private static readonly Color Pink = new Color(0.95f, 0.12f, 0.45f, 1f);
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new StringWriter();
    /// <summary>
    /// The bundle file sits next to the plugin's assembly.
    /// </summary>
    private readonly string bundlePath = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "lanroria");
    private readonly byte[] bundle;
    private readonly Shader lit;
    private readonly GameObject ship;

    public PluginTests()
    {
        Engine.Reset();
        Console.SetOut(log);
        // Read before any test changes the file, so that Dispose can restore it.
        bundle = File.ReadAllBytes(bundlePath);
        lit = new Shader("Lit", "_BaseColor", "_Color");
        ship = new GameObject("HangarShip");
    }

    public void Dispose()
    {
        Console.SetOut(console);
        File.WriteAllBytes(bundlePath, bundle);
    }

    /// <summary>
    /// When no shader is given, the material uses lit, which has "_BaseColor".
    /// </summary>
    private Renderer Add(string name, string material, GameObject parent, Shader shader = null)
    {
        GameObject obj = new GameObject(name);
        obj.transform.SetParent(parent?.transform, true);
        Renderer renderer = obj.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = new[] { new Material(shader ?? lit) { name = material } };
        return renderer;
    }

    // A wall to paint, so that the logos follow, and a hull reaching from z = -3 to 3.
    private Renderer BuildShip()
    {
        Add("Wall", "ShipInside", ship);
        Renderer hull = Add("ShipHull", "HullMetal", ship);
        hull.bounds = new Bounds(new Vector3(0f, 1f, 0f), new Vector3(12f, 5f, 6f));
        return hull;
    }

    private void Start(float seconds)
    {
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        // Runs seconds / 0.5 frames; Start(0f) runs none, so only what adding the component
        // triggers happens.
        for (float time = 0f; time < seconds; time += 0.5f)
        {
            Engine.Step(0.5f);
        }
    }

    private static MeshRenderer Logo(string name) =>
        Array.Find(Resources.FindObjectsOfTypeAll<MeshRenderer>(), r => r.name == name);

    [Fact]
    public void AwakeLogsThatThePluginLoaded()
    {
        Start(0f);

        Assert.Contains("[Info   :LanroRia] LANRORIA 0.7.3 LASTET", log.ToString());
    }

    [Fact]
    public void PaintsTheShipWallsPinkOnTheirOwnMaterials()
    {
        Renderer wall = Add("Wall", "ShipInside", ship);
        Material shared = wall.sharedMaterials[0];

        Start(2f);

        Assert.Contains("[Info   :LanroRia] Rosa skip aktivert.", log.ToString());
        // The "(Instance)" suffix shows that the wall received its own copy, while the shared
        // material checked below keeps its default colour.
        Assert.Equal("ShipInside (Instance)", wall.sharedMaterials[0].name);
        Assert.Equal(Pink, wall.sharedMaterials[0].GetColor("_BaseColor"));
        Assert.Equal(default, shared.GetColor("_BaseColor"));
    }

    [Fact]
    public void LeavesExcludedAndOutsideRenderersUntouched()
    {
        Add("Wall", "ShipInside", ship);
        GameObject asset = AssetBundle.LoadFromFile(bundlePath).LoadAsset<GameObject>("valmeno_logo.png");
        asset.name = "ShipWall";
        // The bundle's object is renamed and given a "ShipWall" material, but it is not under the
        // ship, so it must stay unpainted.
        asset.GetComponent<SpriteRenderer>().sharedMaterials = new[] { new Material(lit) { name = "ShipWall" } };
        Renderer[] untouched =
        {
            Add("Floor", "ShipFloor", ship),
            Add("Terminal", "ShipMetal", ship),
            Add("Crate", "Plastic", ship),
            Add("Catwalk", "Metal", null),
            asset.GetComponent<SpriteRenderer>(),
        };

        Start(2f);

        Assert.Contains("Rosa skip aktivert.", log.ToString());
        Assert.All(untouched, r => Assert.Equal(default, r.sharedMaterials[0].GetColor("_BaseColor")));
    }

    [Fact]
    public void KeepsPollingUntilAPassPaintsSomething()
    {
        // This shader has no colour property, so no pass can paint the wall, and the four seconds
        // end without the success line.
        Add("Wall", "ShipInside", ship, new Shader("Unlit/Texture"));
        Start(4f);
        Assert.DoesNotContain("Rosa skip aktivert.", log.ToString());

        // A "_Color" material added later gives a later poll something to paint.
        Renderer panel = Add("Panel", "ShipInside", ship, new Shader("Legacy", "_Color"));
        Engine.Step(2f);
        Engine.Step(2f);

        Assert.Equal(Pink, panel.sharedMaterials[0].GetColor("_Color"));
        // The success line must appear exactly once, even though polling ran many times.
        Assert.Single(log.ToString().Split('\n'), line => line.Contains("Rosa skip aktivert."));
    }

    [Fact]
    public void PutsTwoLogosJustOutsideTheHull()
    {
        Renderer hull = BuildShip();
        new Shader("Unlit/Transparent");

        Start(3f);

        Assert.Contains("[Info   :LanroRia] VALMENO 0.7.3: Begge utvendige logoer aktivert.", log.ToString());
        Transform front = Logo("VALMENO_ExteriorLogo_Side1").transform;
        Transform back = Logo("VALMENO_ExteriorLogo_Side2").transform;
        // The hull ends at z = ±3, so each logo stands 0.08 beyond its face, with the front one
        // turned 180° about y.
        Assert.Equal(3.08, front.position.z, 3);
        Assert.Equal(-3.08, back.position.z, 3);
        Assert.Equal(180f, front.rotation.eulerAngles.y);
        foreach (Transform logo in new[] { front, back })
        {
            Assert.Same(hull.transform, logo.parent);
            Assert.Equal(4.8, logo.localScale.x, 3);
            Assert.Equal(2.4, logo.localScale.y, 3);
            Assert.Null(logo.gameObject.GetComponent<Collider>());
            Assert.Equal(512, logo.gameObject.GetComponent<MeshRenderer>().sharedMaterials[0].mainTexture.width);
        }
    }

    [Fact]
    public void FallsBackToTheUnlitTextureShader()
    {
        BuildShip();
        new Shader("Unlit/Texture");

        Start(3f);

        Assert.Equal("Unlit/Texture", Logo("VALMENO_ExteriorLogo_Side1").sharedMaterials[0].shader.name);
    }

    [Theory]
    [InlineData("no hull", "Fant ikke ShipHull.")]
    [InlineData("no bundle", "Fant ikke lanroria AssetBundle.")]
    [InlineData("not a zip", "Kunne ikke laste lanroria AssetBundle.")]
    [InlineData("other.png", "Fant ikke valmeno_logo.")]
    [InlineData("valmeno_logo.prefab", "Logo-prefaben mangler SpriteRenderer.")]
    [InlineData("no shader", "Fant ikke passende shader.")]
    public void EachMissingPieceLogsItsErrorAndMakesNoLogo(string missing, string error)
    {
        // Naming the hull "Hull" makes the lookup for ShipHull fail.
        BuildShip().name = missing == "no hull" ? "Hull" : "ShipHull";

        // "Unlit/Other" gives the plugin no shader it accepts.
        new Shader(missing == "no shader" ? "Unlit/Other" : "Unlit/Transparent");

        // Cases containing a dot name a zip entry: the bundle is deleted and rebuilt below,
        // holding only that entry.
        if (missing == "no bundle" || missing.Contains('.'))
        {
            File.Delete(bundlePath);
        }

        if (missing == "not a zip")
        {
            File.WriteAllText(bundlePath, "not a bundle");
        }

        if (missing.Contains('.'))
        {
            // Opening in Create mode makes a new archive with one empty entry; disposing the
            // archive writes it to disk.
            ZipFile.Open(bundlePath, ZipArchiveMode.Create).CreateEntry(missing).Archive.Dispose();
        }

        Start(3f);

        Assert.Contains("[Error  :LanroRia] " + error, log.ToString());
        // In every failing case, no logo is made.
        Assert.Null(Logo("VALMENO_ExteriorLogo_Side1"));
    }
}
