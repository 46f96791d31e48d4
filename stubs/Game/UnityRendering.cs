// Stand-in for UnityEngine's rendering, textures and resources. The renderer is plain: a camera
// clears its target to the background colour and fills, for each mesh queued for it, the screen
// rectangle covered by the mesh's projected bounds with the material colour. PNG goes through
// StbImageSharp and StbImageWriteSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox, Trilight, Flat }
}

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum RenderTextureFormat { ARGB32 }
    public enum TextureFormat { RGBA32 = 4 }

    public static class RenderSettings
    {
        public static Rendering.AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; }
        public static bool fog { get; set; }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; }
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public class Mesh : Object
    {
        /// <summary>Driving only: a mesh of the given local bounds.</summary>
        public Mesh(Bounds bounds)
        {
            this.bounds = bounds;
        }

        public Bounds bounds { get; }
        public int subMeshCount { get; set; } = 1;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }

    public class Material : Object
    {
        public Color color { get; set; } = Color.white;
    }

    public static class Graphics
    {
        internal static readonly List<(Mesh Mesh, Matrix4x4 Matrix, Material Material, int Layer, Camera Camera)> Queue = new List<(Mesh, Matrix4x4, Material, int, Camera)>();

        // Queued for the next render of that camera (of any camera when null).
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex)
        {
            // This stub ignores submeshIndex and draws the bounds of the whole mesh. Unity draws
            // only that submesh, and only in the current frame.
            Queue.Add((mesh, matrix, material, layer, camera));
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>Settable only by the stand-in's level, which names the player's camera.</summary>
        public static Camera main { get; set; }

        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float fieldOfView { get; set; } = 60f;
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public RenderTexture targetTexture { get; set; }

        public void Render()
        {
            // This stub ignores clearFlags, so Skybox still clears to backgroundColor where Unity
            // draws the sky. It never draws the scene's MeshRenderers and has no depth test, so
            // later draws cover nearer ones. A null targetTexture throws here, where Unity renders
            // to the screen.
            RenderTexture target = targetTexture;
            Array.Fill(target.pixels, (Color32)backgroundColor);
            Matrix4x4 view = transform.worldToLocalMatrix;
            float tanHalf = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float aspect = (float)target.width / target.height;
            foreach (var draw in Graphics.Queue.Where(d => d.Camera == null || d.Camera == this).ToList())
            {
                Graphics.Queue.Remove(draw);
                if ((cullingMask & (1 << draw.Layer)) == 0)
                {
                    continue;
                }

                float left = float.MaxValue, right = float.MinValue, bottom = float.MaxValue, top = float.MinValue;
                foreach (Vector3 corner in draw.Mesh.bounds.Corners())
                {
                    Vector3 point = view.MultiplyPoint3x4(draw.Matrix.MultiplyPoint3x4(corner));
                    float depth = Mathf.Max(point.z, nearClipPlane);
                    float x = (point.x / (depth * tanHalf * aspect) * 0.5f + 0.5f) * target.width;
                    float y = (point.y / (depth * tanHalf) * 0.5f + 0.5f) * target.height;
                    left = MathF.Min(left, x);
                    right = MathF.Max(right, x);
                    bottom = MathF.Min(bottom, y);
                    top = MathF.Max(top, y);
                }

                Color32 colour = draw.Material.color;
                for (int py = Math.Max(0, (int)MathF.Ceiling(bottom - 0.5f)); py < target.height && py + 0.5f <= top; py++)
                {
                    for (int px = Math.Max(0, (int)MathF.Ceiling(left - 0.5f)); px < target.width && px + 0.5f <= right; px++)
                    {
                        target.pixels[py * target.width + px] = colour;
                    }
                }
            }
        }
    }

    // Pixels are kept bottom row first, as Unity's textures are.
    public class Texture : Object
    {
        internal Color32[] pixels;

        protected Texture(int width, int height)
        {
            Resize(width, height);
        }

        public int width { get; private set; }
        public int height { get; private set; }

        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            pixels = new Color32[newWidth * newHeight];
        }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// This stub ignores depth and format. Unity allocates a depth buffer of that many bits and
        /// stores pixels in that format.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : base(width, height)
        {
        }

        public static RenderTexture active { get; set; }

        // There is no GPU memory to free.
        public void Release()
        {
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height)
        {
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        // The pixels are already where reads find them.
        public void Apply()
        {
        }

        // Copies a block of the active render target to (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // This stub throws on a source or destination block that goes out of range, and on a
            // null active target. Unity logs an error for out-of-bounds pixels and reads the
            // screen when no render texture is active.
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    pixels[(destY + y) * width + destX + x] = from.pixels[((int)source.y + y) * from.width + (int)source.x + x];
                }
            }
        }
    }

    public static class ImageConversion
    {
        // Decodes a PNG into the texture, resized to the image. False when the bytes are no image.
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }

            texture.Resize(image.Width, image.Height);
            for (int i = 0; i < texture.pixels.Length; i++)
            {
                int row = texture.height - 1 - i / texture.width;
                int source = (row * texture.width + i % texture.width) * 4;
                texture.pixels[i] = new Color32(image.Data[source], image.Data[source + 1], image.Data[source + 2], image.Data[source + 3]);
            }

            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D texture)
        {
            byte[] data = new byte[texture.pixels.Length * 4];
            for (int i = 0; i < texture.pixels.Length; i++)
            {
                int row = texture.height - 1 - i / texture.width;
                Color32 pixel = texture.pixels[row * texture.width + i % texture.width];
                data[i * 4] = pixel.r;
                data[i * 4 + 1] = pixel.g;
                data[i * 4 + 2] = pixel.b;
                data[i * 4 + 3] = pixel.a;
            }

            using MemoryStream stream = new MemoryStream();
            new ImageWriter().WritePng(data, texture.width, texture.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// This stub drops the pivot, which Unity's sprite keeps.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public static class Resources
    {
        private static readonly Dictionary<string, List<Object>> Folders = new Dictionary<string, List<Object>>();

        public static T[] LoadAll<T>(string path) where T : Object =>
            Folders.TryGetValue(path, out List<Object> found) ? found.OfType<T>().Where(o => o != null).ToArray() : new T[0];

        /// <summary>Driving only: what the game ships under a Resources folder.</summary>
        public static void Register(string path, Object asset)
        {
            if (!Folders.TryGetValue(path, out List<Object> found))
            {
                Folders[path] = found = new List<Object>();
            }

            found.Add(asset);
        }
    }
}
