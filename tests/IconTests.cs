/*
 * Checks the order in which a stored valuable's slot icon is chosen: a packaged picture first,
 * then one rendered from the valuable's meshes, then the shared generic sprite. A log line names
 * the path that was taken. The F10 bake is also checked: it writes one PNG per registered valuable
 * under the BepInEx root. Each test stores a valuable that no other test stores, so its log line
 * shows the first resolution.
 */
using System.IO;
using System.Linq;
using BepInEx;
using Pockets.Ui;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Pockets.Tests
{
    // Watch, Clock and Pearl are stored by these tests alone, so their first icon is resolved here.
    public class IconTests
    {
        [Fact]
        public void PackagedPictureIsUsedFirst()
        {
            World.Level();
            World.Store("Watch", 1);

            // Only a 64-pixel width and full transparency are expected of Watch's packaged
            // picture.
            Assert.Contains("Icon for Watch: packaged", World.Log.ToString());
            Texture2D picture = World.Spot(1).inventoryIcon.sprite.texture;
            Assert.Equal(64, picture.width);
            Assert.All(picture.GetPixels32(), pixel => Assert.Equal(0, pixel.a));
        }

        [Fact]
        public void RenderedPictureFramesTheMeshes()
        {
            World.Level("MaxValuableSize=Big");
            World.Store("Clock", 1);

            Assert.Contains("Icon for Clock: rendered", World.Log.ToString());
            Texture2D picture = World.Spot(1).inventoryIcon.sprite.texture;
            Assert.Equal(128, picture.width);
            Color32[] pixels = picture.GetPixels32();
            // More than 2% of the 16384 pixels, that is over 327, must have alpha above 12, so
            // something was actually drawn.
            Assert.True(pixels.Count(pixel => pixel.a > 12) > pixels.Length / 50);
            // Row 0, row 127 (index 127 * 128 + i), column 0 (i * 128) and column 127 must all
            // stay transparent, so the meshes fit inside a one-pixel margin.
            for (int i = 0; i < 128; i++)
            {
                Assert.Equal(0, pixels[i].a);
                Assert.Equal(0, pixels[127 * 128 + i].a);
                Assert.Equal(0, pixels[i * 128].a);
                Assert.Equal(0, pixels[i * 128 + 127].a);
            }
        }

        [Fact]
        public void GenericDiamondWhenNothingIsDrawable()
        {
            World.Level();
            // Lamp has a mesh and a material, yet Get answers with the shared Fallback before
            // Ensure runs. Ensure still logs the rendered path for it.
            GameObject lamp = new GameObject("Lamp");
            lamp.AddComponent<MeshFilter>().sharedMesh = new Mesh(new Bounds(Vector3.zero, Vector3.one));
            lamp.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material() };
            Assert.Same(ValuableIconRenderer.Fallback, ValuableIconRenderer.Get(lamp));
            ValuableIconRenderer.Ensure(lamp);
            Assert.Contains("Icon for Lamp: rendered", World.Log.ToString());

            // The slot shows the very same Fallback sprite instance, which is why the test uses
            // Assert.Same.
            World.Store("Pearl", 1);
            Assert.Contains("Icon for Pearl: generic", World.Log.ToString());
            Assert.Same(ValuableIconRenderer.Fallback, World.Spot(1).inventoryIcon.sprite);
        }

        [Fact]
        public void F10BakesEveryRegisteredValuableOnce()
        {
            World.Level();
            // Two presses with only one frame between them must produce a single "started" line,
            // so a press during a running bake starts nothing. Time.Run(1f) then lets the bake
            // finish.
            Keyboard.current.f10Key.Press();
            UnityEngine.Time.Step();
            Keyboard.current.f10Key.Press();
            UnityEngine.Time.Run(1f);

            string log = World.Log.ToString();
            // Eight PNGs for eight saves means the failed valuable writes no file.
            Assert.Contains("[Icon bake] done: 8 saved, 1 failed", log);
            Assert.Single(log.Split('\n'), line => line.Contains("[Icon bake] started"));
            string folder = Path.Combine(Paths.BepInExRootPath, "PocketIcons");
            Assert.Equal(8, Directory.GetFiles(folder, "*.png").Length);
            Texture2D harp = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // LoadImage resizes the texture to the PNG, so the 256 width and the transparent first
            // pixel come from Harp.png itself.
            Assert.True(ImageConversion.LoadImage(harp, File.ReadAllBytes(Path.Combine(folder, "Harp.png"))));
            Assert.Equal(256, harp.width);
            Color32[] pixels = harp.GetPixels32();
            Assert.Equal(0, pixels[0].a);
            Assert.True(pixels.Count(pixel => pixel.a > 12) > pixels.Length / 50);
        }
    }
}
