/*
 * Runs a developer export. A keypress check runs every frame and starts a coroutine that loads the
 * valuable prefabs from a fixed list of Resources folders. The coroutine renders each prefab with
 * ValuableIconRenderer.RenderTexture2D at 256 pixels and writes it as a PNG named by
 * ValuableIconRenderer.KeyOf. The running flag keeps a second press from starting an overlapping
 * bake, and the coroutine yields after every prefab, so one icon is rendered per frame.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Pockets.Ui
{
    /// <summary>
    /// Developer tool. Press <b>F10</b> inside a level to render a picture of every valuable
    /// the game ships and write the images to <c>BepInEx/PocketIcons</c>.
    ///
    /// Renders the same way the runtime does (<see cref="ValuableIconRenderer.RenderTexture2D"/>).
    /// </summary>
    internal sealed class IconBaker : MonoBehaviour
    {
        /// <summary>
        /// Resources paths searched in this order. A path that yields no prefabs only logs a count
        /// of zero.
        /// </summary>
        private static readonly string[] Folders =
        {
            "valuables/01 tiny",
            "valuables/02 small",
            "valuables/03 medium",
            "valuables/04 big",
            "valuables/05 wide",
            "valuables/06 tall",
            "valuables/07 very tall",
        };

        /// <summary>
        /// Twice the renderer's default Size of 128, so baked files hold more detail than runtime
        /// icons.
        /// </summary>
        private const int BakeSize = 256;

        /// <summary>
        /// Set at the start of Bake and cleared on its last line.
        /// </summary>
        private bool running;

        private void Update()
        {
            Keyboard keyboard = Keyboard.current;
            // Keyboard.current is null when no keyboard device exists.
            if (keyboard != null && keyboard.f10Key.wasPressedThisFrame && !running)
            {
                StartCoroutine(Bake());
            }
        }

        private IEnumerator Bake()
        {
            running = true;

            string outputFolder = Path.Combine(BepInEx.Paths.BepInExRootPath, "PocketIcons");
            Directory.CreateDirectory(outputFolder);
            PocketsPlugin.Logger.LogInfo("[Icon bake] started, writing to " + outputFolder);

            int saved = 0;
            int failed = 0;
            foreach (string folder in Folders)
            {
                GameObject[] prefabs = Resources.LoadAll<GameObject>(folder);
                PocketsPlugin.Logger.LogInfo($"[Icon bake] {folder}: {prefabs.Length} prefabs");

                foreach (GameObject prefab in prefabs)
                {
                    // Built from the prefab name, so two prefabs whose names give the same key
                    // write to the same file, and the later one wins.
                    string key = ValuableIconRenderer.KeyOf(prefab);
                    Texture2D texture = null;
                    try
                    {
                        // Null means the prefab had no drawable mesh or its render came out nearly
                        // empty. Both cases count as failed.
                        texture = ValuableIconRenderer.RenderTexture2D(prefab, BakeSize);
                        if (texture != null)
                        {
                            File.WriteAllBytes(Path.Combine(outputFolder, key + ".png"), texture.EncodeToPNG());
                            saved++;
                        }
                        else
                        {
                            failed++;
                            PocketsPlugin.Logger.LogWarning("[Icon bake] nothing to draw for " + key);
                        }
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        PocketsPlugin.Logger.LogWarning("[Icon bake] " + key + " failed: " + ex.Message);
                    }
                    finally
                    {
                        // Each render allocates a new Texture2D, so it is destroyed after the PNG
                        // is written or after an exception.
                        if (texture != null)
                        {
                            Destroy(texture);
                        }
                    }

                    // Sits outside the try block because C# forbids yield inside a try that has a
                    // catch.
                    yield return null;
                }
            }

            PocketsPlugin.Logger.LogInfo($"[Icon bake] done: {saved} saved, {failed} failed");
            running = false;
        }
    }
}
