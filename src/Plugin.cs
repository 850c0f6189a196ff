/*
 * Tints ship and elevator wall materials pink once loaded, then places two logo quads on the
 * outside of the ship hull. Awake starts one coroutine that drives the whole sequence.
 * PaintShipPink sets shipPainted only when at least one material was tinted, and that flag ends
 * the polling loop. After a one-second pause, CreateExteriorLogos loads the logo sprite from an
 * asset bundle beside the plugin DLL and builds unlit quads from its texture. Both search methods
 * scan every loaded Renderer, and the two bool fields carry progress between calls.
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;

namespace LanroRia
{
    [BepInPlugin("no.valmeno.lanroria", "LanroRia", "0.7.3")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set by PaintShipPink once any material has been tinted; SetupShip keeps polling until
        /// this becomes true.
        /// </summary>
        private bool shipPainted = false;
        /// <summary>
        /// Set only at the end of a successful CreateExteriorLogos; SetupShip checks it once, so a
        /// failed logo attempt is not retried.
        /// </summary>
        private bool logosCreated = false;

        /// <summary>
        /// Opaque pink written to both _BaseColor and _Color, so it applies whichever of these the
        /// material's shader exposes.
        /// </summary>
        private readonly Color pink = new Color(0.95f, 0.12f, 0.45f, 1f);

        private void Awake()
        {
            Logger.LogInfo("LANRORIA 0.7.3 LASTET");
            StartCoroutine(SetupShip());
        }

        private System.Collections.IEnumerator SetupShip()
        {
            // Each paint attempt comes two seconds after the previous one, the first two seconds
            // after Awake; if no matching material ever appears, the loop never ends and the logos
            // are never created.
            while (!shipPainted)
            {
                yield return new WaitForSeconds(2f);
                PaintShipPink();
            }

            yield return new WaitForSeconds(1f);

            if (!logosCreated)
            {
                CreateExteriorLogos();
            }
        }

        private void PaintShipPink()
        {
            // FindObjectsOfTypeAll also returns assets and inactive objects; the scene.IsValid
            // check discards renderers that are not part of a loaded scene, such as prefab assets.
            Renderer[] renderers = Resources.FindObjectsOfTypeAll<Renderer>();
            int painted = 0;

            foreach (Renderer r in renderers)
            {
                if (r == null || r.gameObject == null || !r.gameObject.scene.IsValid())
                {
                    continue;
                }

                // Matching uses the whole hierarchy path, so any renderer under a parent whose
                // name contains "ship" or "elevator" qualifies; for example "Root/MyShip/Panel"
                // passes through "myship".
                string fullPath = GetFullPath(r.transform);
                string pathLower = fullPath.ToLower();
                string objectName = r.gameObject.name.ToLower();

                bool isCorrectTree =
                    pathLower.Contains("ship") ||
                    pathLower.Contains("elevator") ||
                    objectName.Contains("ship") ||
                    objectName.Contains("elevator");

                if (!isCorrectTree)
                {
                    continue;
                }

                // Reading Renderer.materials gives this renderer its own material instances, so
                // the tint does not spread to other objects sharing the material.
                Material[] mats = r.materials;

                for (int i = 0; i < mats.Length; i++)
                {
                    Material mat = mats[i];

                    if (mat == null)
                    {
                        continue;
                    }

                    string matName = mat.name.ToLower();

                    // Exclusions win over the wall test below; the object-name terms reject every
                    // material on terminals, monitors, buttons and screens, while the
                    // material-name terms spare lights, glass, doors and floors.
                    bool isExcluded =
                        matName.Contains("screen") ||
                        matName.Contains("terminal") ||
                        matName.Contains("button") ||
                        matName.Contains("glass") ||
                        matName.Contains("monitor") ||
                        matName.Contains("light") ||
                        matName.Contains("emiss") ||
                        matName.Contains("door") ||
                        matName.Contains("floor") ||
                        objectName.Contains("terminal") ||
                        objectName.Contains("monitor") ||
                        objectName.Contains("button") ||
                        objectName.Contains("screen");

                    if (isExcluded)
                    {
                        continue;
                    }

                    // A material must also look like a wall or panel by its own name or its
                    // object's name; a ship-tree material named "rail" on an object named "rail"
                    // is left alone.
                    bool isWall =
                        matName.Contains("ship") ||
                        matName.Contains("wall") ||
                        matName.Contains("metal") ||
                        matName.Contains("panel") ||
                        matName.Contains("inside") ||
                        matName.Contains("interior") ||
                        objectName.Contains("wall") ||
                        objectName.Contains("panel");

                    if (!isWall)
                    {
                        continue;
                    }

                    // Counts a material once even when it has both color properties.
                    bool changed = false;

                    if (mat.HasProperty("_BaseColor"))
                    {
                        mat.SetColor("_BaseColor", pink);
                        changed = true;
                    }

                    if (mat.HasProperty("_Color"))
                    {
                        mat.SetColor("_Color", pink);
                        changed = true;
                    }

                    if (changed)
                    {
                        painted++;
                    }
                }
            }

            // If nothing was tinted, shipPainted stays false and SetupShip tries again after two
            // seconds.
            if (painted > 0)
            {
                shipPainted = true;
                Logger.LogInfo("Rosa skip aktivert.");
            }
        }

        private void CreateExteriorLogos()
        {
            // The hull renderer supplies both the world bounds used for placement and the parent
            // for the logos.
            Renderer hull = FindShipHull();

            if (hull == null)
            {
                Logger.LogError("Fant ikke ShipHull.");
                return;
            }

            Bounds hullBounds = hull.bounds;

            // The bundle file must be named "lanroria" and sit in the same folder as the plugin
            // DLL.
            string dllFolder = Path.GetDirectoryName(Info.Location);
            string logoBundlePath = Path.Combine(dllFolder, "lanroria");

            if (!File.Exists(logoBundlePath))
            {
                Logger.LogError("Fant ikke lanroria AssetBundle.");
                return;
            }

            AssetBundle bundle = AssetBundle.LoadFromFile(logoBundlePath);

            if (bundle == null)
            {
                Logger.LogError("Kunne ikke laste lanroria AssetBundle.");
                return;
            }

            GameObject logoPrefab = FindLogoPrefab(bundle);

            if (logoPrefab == null)
            {
                Logger.LogError("Fant ikke valmeno_logo.");
                // Early returns after loading unload the bundle with false, freeing the bundle
                // file data while keeping already loaded assets alive.
                bundle.Unload(false);
                return;
            }

            SpriteRenderer logoRenderer = logoPrefab.GetComponentInChildren<SpriteRenderer>();

            if (logoRenderer == null || logoRenderer.sprite == null)
            {
                Logger.LogError("Logo-prefaben mangler SpriteRenderer.");
                bundle.Unload(false);
                return;
            }

            Sprite sprite = logoRenderer.sprite;
            Texture2D texture = sprite.texture;

            if (texture == null)
            {
                Logger.LogError("Logoen mangler texture.");
                bundle.Unload(false);
                return;
            }

            // Unlit/Transparent keeps the sprite's alpha; Unlit/Texture is a fallback that draws
            // it opaque.
            Shader shader = Shader.Find("Unlit/Transparent");

            if (shader == null)
            {
                shader = Shader.Find("Unlit/Texture");
            }

            if (shader == null)
            {
                Logger.LogError("Fant ikke passende shader.");
                bundle.Unload(false);
                return;
            }

            Material logoMaterial = new Material(shader);
            logoMaterial.name = "VALMENO_ExteriorLogoMaterial";
            logoMaterial.mainTexture = texture;

            if (logoMaterial.HasProperty("_Cull"))
            {
                logoMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
            }

            float logoWidth = 4.8f;
            // Height follows the sprite's aspect ratio: a 1000 by 250 pixel sprite gives a ratio
            // of 4, so the height is 4.8 / 4 = 1.2.
            float logoHeight = logoWidth / (sprite.rect.width / sprite.rect.height);

            // Offsets are world units from the hull bounds; the two sides use slightly different X
            // offsets, and Z sits 0.08 beyond each face so the quads lie just outside the hull.
            float frontSideX = hullBounds.center.x - 4.0f;
            float backSideX = hullBounds.center.x - 3.8f;

            float logoY = hullBounds.center.y + 0.5f;

            float frontSideZ = hullBounds.max.z + 0.08f;
            float backSideZ = hullBounds.min.z - 0.08f;

            GameObject frontLogo = CreateLogoQuad(
                "VALMENO_ExteriorLogo_Side1",
                logoMaterial,
                logoWidth,
                logoHeight
            );

            frontLogo.transform.position = new Vector3(
                frontSideX,
                logoY,
                frontSideZ
            );

            // A Unity quad shows its face toward -Z, so the logo at the max-Z side is turned 180
            // degrees to face outward, while the min-Z logo keeps the default rotation.
            frontLogo.transform.rotation = Quaternion.Euler(0f, 180f, 0f);

            GameObject backLogo = CreateLogoQuad(
                "VALMENO_ExteriorLogo_Side2",
                logoMaterial,
                logoWidth,
                logoHeight
            );

            backLogo.transform.position = new Vector3(
                backSideX,
                logoY,
                backSideZ
            );

            backLogo.transform.rotation = Quaternion.Euler(0f, 0f, 0f);

            // Keeping world position means the computed placement survives parenting, and the
            // logos then move with the hull.
            frontLogo.transform.SetParent(hull.transform, true);
            backLogo.transform.SetParent(hull.transform, true);

            logosCreated = true;

            Logger.LogInfo("VALMENO 0.7.3: Begge utvendige logoer aktivert.");

            // Unloading with false keeps the texture used by logoMaterial loaded.
            bundle.Unload(false);
        }

        private GameObject CreateLogoQuad(
            string objectName,
            Material material,
            float width,
            float height
        )
        {
            // CreatePrimitive adds a collider; removing it keeps the logo from blocking anything,
            // though Destroy takes effect only at the end of the frame.
            GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);

            quad.name = objectName;

            Collider collider = quad.GetComponent<Collider>();

            if (collider != null)
            {
                Destroy(collider);
            }

            MeshRenderer meshRenderer = quad.GetComponent<MeshRenderer>();
            meshRenderer.material = material;

            // The quad mesh is one unit square, so the scale equals the requested size in local
            // units.
            quad.transform.localScale = new Vector3(width, height, 1f);

            return quad;
        }

        /// <summary>
        /// Returns the first renderer in a valid scene whose GameObject is named exactly "ShipHull"
        /// (case-sensitive), or null.
        /// </summary>
        private Renderer FindShipHull()
        {
            Renderer[] renderers = Resources.FindObjectsOfTypeAll<Renderer>();

            foreach (Renderer r in renderers)
            {
                if (r == null || r.gameObject == null || !r.gameObject.scene.IsValid())
                {
                    continue;
                }

                if (r.gameObject.name == "ShipHull")
                {
                    return r;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first asset whose name contains the logo substring and loads as a
        /// GameObject; matching names of other types are skipped, and null means no match.
        /// </summary>
        private GameObject FindLogoPrefab(AssetBundle bundle)
        {
            string[] names = bundle.GetAllAssetNames();

            foreach (string assetName in names)
            {
                if (assetName.ToLower().Contains("valmeno_logo"))
                {
                    GameObject loaded = bundle.LoadAsset<GameObject>(assetName);

                    if (loaded != null)
                    {
                        return loaded;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a slash-joined path from the root down, e.g. "A/B/C" for C under B under A;
        /// reassigning the parameter does not affect the caller.
        /// </summary>
        private string GetFullPath(Transform transform)
        {
            string path = transform.name;

            while (transform.parent != null)
            {
                transform = transform.parent;
                path = transform.name + "/" + path;
            }

            return path;
        }
    }
}
