// The host's part: the game's shaders, a ship scene, the plug-in added as BepInEx's loader does it,
// ten seconds of frames, then what the scene holds.
using System;
using LanroRia;
using UnityEngine;

// Every material that Add creates uses this shader, which declares both "_BaseColor" and "_Color".
Shader lit = new Shader("Lit", "_BaseColor", "_Color");
// The result is not kept; creating it is enough for the plugin to find a shader by this name.
new Shader("Unlit/Transparent", "_MainTex");

GameObject ship = new GameObject("HangarShip");
Add("ShipInside", "ShipWall", ship);
Add("Floor", "ShipFloor", ship);
Add("DoorPanel", "DoorMetal", ship);
Add("Terminal", "ShipMetal", ship);
// The bounds are centred at (0, 1, 0) with size (12, 5, 6), so the hull spans x -6 to 6, y -1.5 to
// 3.5 and z -3 to 3.
Add("ShipHull", "HullMetal", ship).bounds = new Bounds(new Vector3(0f, 1f, 0f), new Vector3(12f, 5f, 6f));
// With a null parent the catwalk sits at the scene root, outside HangarShip.
Add("Catwalk", "Metal", null);

new GameObject("BepInEx_Manager").AddComponent<Plugin>();

// 100 steps of 0.1 s give ten seconds of frames.
for (int frame = 0; frame < 100; frame++)
{
    Engine.Step(0.1f);
}

// This lists every renderer, including any the plugin created during the frames.
foreach (Renderer renderer in Resources.FindObjectsOfTypeAll<Renderer>())
{
    Transform transform = renderer.transform;
    Console.WriteLine($"{PathOf(transform)} at {transform.position}, parent {transform.parent?.name ?? "none"}, rotation {transform.rotation.eulerAngles}, scale {transform.localScale}");

    foreach (Material material in renderer.sharedMaterials)
    {
        Texture texture = material.mainTexture;
        // A material without a main texture prints its "_BaseColor"; one with a texture prints the
        // texture's size.
        Console.WriteLine(texture == null
            ? $"    {material.name}: {material.GetColor("_BaseColor")}"
            : $"    {material.name}: texture {texture.width}x{texture.height}");
    }
}

Renderer Add(string name, string materialName, GameObject parent)
{
    GameObject obj = new GameObject(name);
    // Passing true keeps the world position; a null parent leaves the object at the root.
    obj.transform.SetParent(parent?.transform, true);
    Material material = new Material(lit) { name = materialName };
    material.SetColor("_BaseColor", new Color(0.5f, 0.5f, 0.5f, 1f));
    Renderer renderer = obj.AddComponent<MeshRenderer>();
    renderer.sharedMaterials = new[] { material };
    return renderer;
}

// Walks up the parents recursively, giving for example "HangarShip/ShipHull".
string PathOf(Transform transform) => transform.parent == null ? transform.name : PathOf(transform.parent) + "/" + transform.name;
