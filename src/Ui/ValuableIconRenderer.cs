/*
 * Turns valuables into sprites, caching them by prefab name with any clone suffix removed. Ensure
 * fills the cache by trying an image embedded in the assembly, then an off-screen render, then a
 * generated diamond. Get only reads the cache and falls back to the diamond for unknown keys, so
 * Ensure must run first for a real picture. RenderTexture2D gathers the mesh parts relative to the
 * root and fits a camera distance to their bounds. It draws them around a far-off point with
 * temporary lights and flat ambient, reads the pixels back, and rejects nearly empty results,
 * restoring global render state in its finally block.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pockets.Ui
{
    /// <summary>
    /// Turns a valuable into a 2D picture for the inventory icon.
    ///
    /// <para>
    /// A picture packaged with the plugin is used when there is one; otherwise the
    /// valuable's own meshes and materials are rendered off-screen.
    /// </para>
    /// </summary>
    internal static class ValuableIconRenderer
    {
        /// <summary>
        /// The default render size. Ensure builds its sprite rect from this same constant, so the
        /// texture and the rect stay equal.
        /// </summary>
        internal const int Size = 128;

        /// <summary>
        /// Vertical field of view in degrees. The camera and FitDistance both use it, so the
        /// computed distance matches what the camera actually sees.
        /// </summary>
        private const float FieldOfView = 30f;
        /// <summary>
        /// The resource name is this prefix, the key and ".png", so key "Vase" looks up
        /// "Pockets.Icons.Vase.png".
        /// </summary>
        private const string EmbeddedPrefix = "Pockets.Icons.";
        /// <summary>
        /// Parts are translated so the centre of their combined bounds lands on this point, and the
        /// camera aims at it.
        /// </summary>
        private static readonly Vector3 FarOrigin = new Vector3(0f, 5000f, 0f);

        /// <summary>
        /// Keyed by KeyOf. Ensure never stores null, because a failure stores Fallback. Nothing in
        /// this class removes entries.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
        private static Sprite fallback;

        internal static Sprite Fallback
        {
            get
            {
                // Unity's equality also treats a destroyed sprite as null, so a destroyed fallback
                // is rebuilt on the next read.
                if (fallback == null)
                {
                    fallback = CreateFallback();
                }
                return fallback;
            }
        }

        internal static string KeyOf(GameObject valuable)
        {
            // Turns "Vase(Clone)" into "Vase", so a spawned instance and its prefab share one
            // cache entry and file name.
            return valuable.name.Replace("(Clone)", string.Empty).Trim();
        }

        /// <summary>
        /// Resolves the picture for a valuable and caches it; later requests are free.
        ///
        /// Resolution order, each step only when the one above it produced nothing:
        /// an image embedded with the plugin, then a picture rendered from the mesh,
        /// then the generic icon.
        /// </summary>
        internal static void Ensure(GameObject valuable)
        {
            string key = KeyOf(valuable);
            // A cached sprite that has since been destroyed compares equal to null, so it is
            // resolved again.
            if (Cache.TryGetValue(key, out Sprite existing) && existing != null)
            {
                return;
            }

            Sprite sprite = LoadEmbedded(key);
            string source = "packaged";
            if (sprite == null)
            {
                source = "rendered";
                try
                {
                    // Thrown exceptions are logged and leave sprite null, which sends the flow on
                    // to the generic icon.
                    Texture2D texture = RenderTexture2D(valuable, Size);
                    sprite = texture != null
                        ? Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f))
                        : null;
                }
                catch (System.Exception ex)
                {
                    PocketsPlugin.Logger.LogWarning("Could not render an icon for " + key + ": " + ex.Message);
                }
            }

            // The generic diamond is cached too, so a valuable is not retried.
            if (sprite == null)
            {
                source = "generic";
            }
            PocketsPlugin.Logger.LogInfo("Icon for " + key + ": " + source);
            // Every failed key shares the single Fallback instance.
            Cache[key] = sprite != null ? sprite : Fallback;
        }

        internal static Sprite Get(GameObject valuable)
        {
            // Never renders. An unknown key returns Fallback without caching it, so a later Ensure
            // still tries the real sources.
            return Cache.TryGetValue(KeyOf(valuable), out Sprite sprite) && sprite != null
                ? sprite
                : Fallback;
        }

        private static Sprite LoadEmbedded(string key)
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(EmbeddedPrefix + key + ".png"))
                {
                    if (stream == null)
                    {
                        return null;
                    }

                    // Stream.Read may return fewer bytes than asked for, so it loops until the
                    // buffer is full or the stream ends. If the stream ends early, the unread tail
                    // stays zero.
                    byte[] image = new byte[stream.Length];
                    int offset = 0;
                    while (offset < image.Length)
                    {
                        int read = stream.Read(image, offset, image.Length - offset);
                        if (read <= 0)
                        {
                            break;
                        }
                        offset += read;
                    }

                    // A 2x2 placeholder that LoadImage resizes to the PNG's own size. The sprite
                    // rect then reads texture.width and texture.height, so embedded images need
                    // not be 128 pixels.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!TryDecodePng(texture, image))
                    {
                        Object.Destroy(texture);
                        return null;
                    }

                    return Sprite.Create(
                        texture,
                        new Rect(0f, 0f, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f));
                }
            }
            catch (System.Exception ex)
            {
                PocketsPlugin.Logger.LogWarning("Could not load the packaged icon for " + key + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>ImageConversion.LoadImage, called through reflection.</summary>
        private static bool TryDecodePng(Texture2D texture, byte[] bytes)
        {
            // Looked up by exact signature, LoadImage(Texture2D, byte[]). If no such method exists
            // the decode reports failure instead of throwing.
            MethodInfo load = typeof(ImageConversion).GetMethod(
                "LoadImage",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(Texture2D), typeof(byte[]) },
                null);

            if (load != null)
            {
                object result = load.Invoke(null, new object[] { texture, bytes });
                // Only a boxed true counts as success. False or any other result makes
                // LoadEmbedded discard the texture.
                return result is bool loaded && loaded;
            }

            return false;
        }

        /// <summary>
        /// One drawable renderer: its shared mesh, its materials and its transform relative to the
        /// source root.
        /// </summary>
        private readonly struct Part
        {
            internal Part(Mesh mesh, Material[] materials, Matrix4x4 matrix)
            {
                Mesh = mesh;
                Materials = materials;
                Matrix = matrix;
            }

            internal Mesh Mesh { get; }
            internal Material[] Materials { get; }
            internal Matrix4x4 Matrix { get; }
        }

        internal static Texture2D RenderTexture2D(GameObject source, int size = Size)
        {
            List<Part> parts = new List<Part>();
            // The any flag marks whether combined holds a real box. Encapsulating into the
            // zero-size default would stretch the union to include the origin.
            Bounds combined = default;
            bool any = false;

            Matrix4x4 rootInverse = source.transform.worldToLocalMatrix;
            foreach (MeshRenderer renderer in source.GetComponentsInChildren<MeshRenderer>())
            {
                // activeSelf checks only the renderer's own object, not whether its parents are
                // active.
                if (!renderer.enabled || !renderer.gameObject.activeSelf
                    || !renderer.TryGetComponent(out MeshFilter filter) || filter.sharedMesh == null)
                {
                    continue;
                }

                Material[] materials = renderer.sharedMaterials;
                if (materials.Length == 0)
                {
                    continue;
                }

                // Relative to the source's root, so the framing ignores where the
                // prefab sits in the world.
                Matrix4x4 world = rootInverse * renderer.transform.localToWorldMatrix;
                parts.Add(new Part(filter.sharedMesh, materials, world));

                // Converts the mesh's local box into an axis-aligned box in root space so the
                // boxes of all parts can be unioned.
                Bounds bounds = TransformBounds(filter.sharedMesh.bounds, world);
                if (any)
                {
                    combined.Encapsulate(bounds);
                }
                else
                {
                    combined = bounds;
                    any = true;
                }
            }

            if (!any)
            {
                return null;
            }

            // The half diagonal of the union. The 0.001 floor keeps the distance and far clip
            // positive for a point-sized mesh.
            float radius = Mathf.Max(combined.extents.magnitude, 0.001f);

            // A three-quarter view from slightly above.
            Vector3 direction = new Vector3(0.6f, 0.45f, -1f).normalized;
            // Parts are centred on FarOrigin further down, so placing the camera along direction
            // from FarOrigin frames the union's centre.
            float distance = FitDistance(combined, direction, radius);
            Vector3 cameraPosition = FarOrigin + direction * distance;

            // Flat ambient light and no fog while the picture is taken.
            AmbientMode savedAmbientMode = RenderSettings.ambientMode;
            Color savedAmbient = RenderSettings.ambientLight;
            bool savedFog = RenderSettings.fog;

            RenderTexture texture = new RenderTexture(size, size, 24, RenderTextureFormat.ARGB32);
            GameObject cameraObject = new GameObject("PocketsIconCamera") { hideFlags = HideFlags.HideAndDontSave };
            GameObject lightRig = new GameObject("PocketsIconLights") { hideFlags = HideFlags.HideAndDontSave };
            // Kept so the finally block can give back whatever render texture was active, since
            // ReadPixels needs this one made active.
            RenderTexture previous = RenderTexture.active;

            try
            {
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.55f, 0.55f, 0.55f);
                RenderSettings.fog = false;

                Camera camera = cameraObject.AddComponent<Camera>();
                // Disabled, so the camera draws only on the explicit Render call below and not
                // every frame.
                camera.enabled = false;
                camera.clearFlags = CameraClearFlags.SolidColor;
                // The fully transparent clear leaves alpha 0 wherever nothing is drawn, which
                // HasVisiblePixels counts on.
                camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
                // Layer mask 1 is layer 0. The meshes are drawn on layer 0 and the lights use the
                // same mask.
                camera.cullingMask = 1;
                camera.nearClipPlane = 0.001f;
                // Four radii past the centre distance keeps the far side of the object inside the
                // clip range.
                camera.farClipPlane = distance + radius * 4f;
                camera.fieldOfView = FieldOfView;
                camera.allowHDR = false;
                camera.allowMSAA = false;
                camera.targetTexture = texture;

                cameraObject.transform.position = cameraPosition;
                cameraObject.transform.LookAt(FarOrigin);

                // A key light and a weaker fill.
                AddLight(lightRig, "Key", 1f, Quaternion.LookRotation(new Vector3(-0.5f, -0.7f, 0.6f)));
                AddLight(lightRig, "Fill", 0.45f, Quaternion.LookRotation(new Vector3(0.7f, -0.2f, 0.5f)));

                foreach (Part part in parts)
                {
                    // Moves the union's centre from its root-space position onto FarOrigin, where
                    // the camera looks.
                    Matrix4x4 matrix = Matrix4x4.Translate(FarOrigin - combined.center) * part.Matrix;
                    for (int s = 0; s < part.Mesh.subMeshCount; s++)
                    {
                        // With a camera argument, DrawMesh queues the mesh for that camera only.
                        // Submesh s uses material s, and extra submeshes reuse the last one: 3
                        // submeshes with 2 materials give submesh 2 material 1.
                        Graphics.DrawMesh(
                            part.Mesh,
                            matrix,
                            part.Materials[Mathf.Min(s, part.Materials.Length - 1)],
                            0,
                            camera,
                            s);
                    }
                }

                camera.Render();

                // ReadPixels copies from whichever render texture is active, so this one is made
                // active before reading.
                RenderTexture.active = texture;
                Texture2D picture = new Texture2D(size, size, TextureFormat.RGBA32, false);
                picture.ReadPixels(new Rect(0f, 0f, size, size), 0, 0);
                // Uploads the copied pixels so the texture shows correctly when it is used as a
                // sprite.
                picture.Apply();

                // An empty render falls back to the generic icon rather than caching
                // a blank picture.
                if (!HasVisiblePixels(picture))
                {
                    Object.Destroy(picture);
                    return null;
                }

                return picture;
            }
            finally
            {
                // Runs on every exit, including the early return of null and any exception.
                RenderTexture.active = previous;
                RenderSettings.ambientMode = savedAmbientMode;
                RenderSettings.ambientLight = savedAmbient;
                RenderSettings.fog = savedFog;

                // Destroy only takes effect at the end of the frame, so the lights
                // are switched off at once.
                foreach (Light light in lightRig.GetComponentsInChildren<Light>())
                {
                    light.enabled = false;
                }
                lightRig.SetActive(false);

                Object.Destroy(lightRig);
                Object.Destroy(cameraObject);
                // Release frees the GPU surface straight away, and Destroy then removes the
                // object.
                texture.Release();
                Object.Destroy(texture);
            }
        }

        /// <summary>
        /// Pulls the camera back until every corner of the bounds fits inside the field of
        /// view, with a small inset.
        /// </summary>
        private static float FitDistance(Bounds bounds, Vector3 direction, float radius)
        {
            // For a corner with offsets x and y across the view and z toward the camera, a camera
            // at distance d sees the corner at depth d + z. The corner fits when abs(x) <= half *
            // (d + z), so d >= abs(x) / half - z. The largest such value over all corners wins.
            float halfFov = FieldOfView * 0.5f * Mathf.Deg2Rad;
            // With 30 degrees, tan(15°) is about 0.268, and after the 0.94 inset about 0.252.
            float half = Mathf.Tan(halfFov) * 0.94f; // Small inset so nothing touches the edge

            // The camera looks along -direction; build its basis to project the corners.
            Vector3 back = -direction;
            Vector3 right = Vector3.Cross(Vector3.up, back).normalized;
            Vector3 up = Vector3.Cross(back, right);
            // Half the radius is the minimum distance, used even when every corner would fit
            // closer.
            float strictest = radius * 0.5f;
            // The three low bits of i pick each axis sign. For example i = 5 (binary 101) gives
            // (+x, -y, +z). Only extents are used because the union's centre sits at the look-at
            // point.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3(
                    (i & 1) == 0 ? -bounds.extents.x : bounds.extents.x,
                    (i & 2) == 0 ? -bounds.extents.y : bounds.extents.y,
                    (i & 4) == 0 ? -bounds.extents.z : bounds.extents.z);

                float x = Vector3.Dot(corner, right);
                float y = Vector3.Dot(corner, up);
                float z = Vector3.Dot(corner, back);

                strictest = Mathf.Max(strictest, Mathf.Abs(x) / half - z);
                strictest = Mathf.Max(strictest, Mathf.Abs(y) / half - z);
            }

            return strictest * 1.04f; // Keep slight breathing room around the outline
        }

        private static void AddLight(GameObject parent, string name, float intensity, Quaternion rotation)
        {
            GameObject lightObject = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave };
            lightObject.transform.SetParent(parent.transform, false);
            lightObject.transform.rotation = rotation;

            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            // Matches the camera's mask, so the lights affect only what is drawn on layer 0.
            light.cullingMask = 1;
        }

        /// <summary>
        /// Axis-aligned bounds of a box once moved and rotated by the matrix.
        /// </summary>
        private static Bounds TransformBounds(Bounds local, Matrix4x4 matrix)
        {
            // Each world extent is the sum of the absolute components of the transformed half
            // axes. Extents (1, 0, 1) turned 45° about y give about (0.707, 0, -0.707) and (0.707,
            // 0, 0.707), so the x extent becomes about 1.414.
            Vector3 center = matrix.MultiplyPoint3x4(local.center);
            Vector3 extents = local.extents;

            Vector3 ax = matrix.MultiplyVector(new Vector3(extents.x, 0f, 0f));
            Vector3 ay = matrix.MultiplyVector(new Vector3(0f, extents.y, 0f));
            Vector3 az = matrix.MultiplyVector(new Vector3(0f, 0f, extents.z));

            Vector3 worldExtents = new Vector3(
                Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));

            return new Bounds(center, worldExtents * 2f);
        }

        private static bool HasVisiblePixels(Texture2D texture)
        {
            Color32[] pixels = texture.GetPixels32();
            int opaque = 0;
            foreach (Color32 pixel in pixels)
            {
                // Alpha above 12 of 255 counts as drawn, so faint edge pixels are ignored.
                if (pixel.a > 12)
                {
                    opaque++;
                }
            }
            // For a 128-pixel render that is 16384 / 50 = 327 by integer division, so at least 328
            // drawn pixels are needed.
            return opaque > pixels.Length / 50; // More than 2% of the frame actually drawn to
        }

        /// <summary>
        /// A gold diamond, only ever used when a mesh could not be found or rendered, so a
        /// blank inventory icon never looks like a broken slot.
        /// </summary>
        private static Sprite CreateFallback()
        {
            const int size = 64;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);

            Color clear = new Color(0f, 0f, 0f, 0f);
            Color gold = new Color(1f, 0.82f, 0.25f, 1f);
            Color edge = new Color(0.65f, 0.45f, 0.1f, 1f);

            // For 64 pixels the centre is 31.5. Manhattan distance from it forms a diamond: gold
            // below 25.2, edge colour below 29.925, transparent beyond.
            float centre = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float distance = Mathf.Abs(x - centre) + Mathf.Abs(y - centre);
                    texture.SetPixel(x, y, distance < centre * 0.8f ? gold : distance < centre * 0.95f ? edge : clear);
                }
            }
            texture.Apply();

            return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
        }
    }
}
