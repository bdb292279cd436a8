/*
 * Drives the whole plug-in through the stubs. Start copies the test image into the cursor folder
 * under each given name, points Paths.ConfigPath at a fresh temporary folder and adds Plugin,
 * whose Awake runs inside AddComponent. Edits made on disk only take effect once the plug-in
 * notices them on a later frame, so tests pump frames with RunUntil before asserting. The
 * plug-in's state is checked through the .cfg text, PerCursorSettings.ini, the overlay RawImage,
 * Cursor's last texture and mode, and the mouse position. Dispose runs after each test to destroy
 * both objects, remove every Harmony patch and delete the folder.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace BetterMouseCursor.Tests
{
    /// <summary>
    /// Each test starts the plug-in as its host does, in a new config folder, and reaches it only through files,
    /// frames and the game's calls. The plug-in keeps static state, so the tests of this one class run in turn.
    /// </summary>
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string config = Directory.CreateTempSubdirectory("bettermousecursor").FullName;
        private Plugin plugin;

        private string CursorFolder
        {
            get { return Path.Combine(config, "BetterMouseCursor"); }
        }

        private string CfgPath
        {
            get { return Path.Combine(config, "valtafen.bettermousecursor.cfg"); }
        }

        /// <summary>
        /// This searches every live GameObject, so an overlay left over from an earlier test would
        /// be found first; Stop destroys it for that reason.
        /// </summary>
        private static RawImage Overlay
        {
            get { return UnityEngine.Object.FindObjectOfType<RawImage>(); }
        }

        private void Start(params string[] images)
        {
            Directory.CreateDirectory(CursorFolder);
            foreach (string image in images)
            {
                AddImage(image);
            }
            // Mouse.current and Cursor.visible are static and some tests change them (one sets the
            // mouse to null), so they are reset before the plug-in's Awake reads them.
            Paths.ConfigPath = config;
            Mouse.current = new Mouse();
            Cursor.visible = true;
            plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        private void Stop()
        {
            UnityEngine.Object.Destroy(plugin.gameObject);
            UnityEngine.Object.Destroy(Overlay.gameObject);
            // Lib.Harmony's UnpatchAll with no owner removes the patches of every owner, so the
            // plug-in's patches go too, whatever id this instance has.
            new Harmony("tests").UnpatchAll();
        }

        public void Dispose()
        {
            Stop();
            Directory.Delete(config, true);
        }

        private void AddImage(string name)
        {
            // Every name gets the same PNG bytes, so "arrow.jpg" and "cross.png" also decode as a
            // 40-pixel-wide image.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "arrow.png"), Path.Combine(CursorFolder, name));
        }

        private string Cfg()
        {
            return File.ReadAllText(CfgPath);
        }

        private string Presets()
        {
            return File.ReadAllText(Path.Combine(CursorFolder, "PerCursorSettings.ini"));
        }

        private void EditCfg(string key, string value)
        {
            // The file is changed on disk and not through the config entries, so the plug-in only
            // sees the edit by reading the file again.
            File.WriteAllText(CfgPath, Regex.Replace(Cfg(), "^" + key + " = .*$", key + " = " + value, RegexOptions.Multiline));
        }

        /// <summary>Runs frames until the watchers' result shows, or five seconds have passed.</summary>
        private static void RunUntil(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // A timeout does not fail here; the assertion after RunUntil is what reports it.
            while (!done() && watch.Elapsed < TimeSpan.FromSeconds(5))
            {
                Engine.RunFrame();
                Thread.Sleep(10);
            }
        }

        private static void AssertLook(int width, float size, float pivotX, float pivotY)
        {
            Assert.Equal(width, Overlay.texture.width);
            Assert.Equal(new Vector2(size, size), Overlay.rectTransform.sizeDelta);
            // Pivots come from a division, so they are compared to three decimal places; hotspot
            // (0, 0) expects pivot (0, 1), the top-left corner, since pivot y counts up from the
            // bottom.
            Assert.Equal(pivotX, Overlay.rectTransform.pivot.x, 3);
            Assert.Equal(pivotY, Overlay.rectTransform.pivot.y, 3);
        }

        [Fact]
        public void StartListsImagesAndShowsTheBuiltInCursor()
        {
            Directory.CreateDirectory(CursorFolder);
            File.WriteAllText(Path.Combine(CursorFolder, "notes.txt"), "not an image");
            Start("arrow.jpg", "arrow.png", "Default.png", "a,b.png");

            // The text file is left out, as is "a,b.png", whose comma would split the ", " list;
            // one of the two arrow files gets the short name and the other keeps its extension, as
            // does Default.png, which clashes with the built-in entry.
            Assert.Contains("# Acceptable values: Default, arrow, arrow.png, Default.png\n", Cfg());
            Assert.Contains("CursorFile = Default\n", Cfg());
            AssertLook(64, 32f, 0f, 1f);
            Assert.Contains("[Default]\nSize = 32\nHotspotX = 0\nHotspotY = 0\n", Presets());
        }

        [Fact]
        public void EachCursorKeepsItsOwnSizeAndHotspot()
        {
            Start("arrow.png");

            EditCfg("CursorFile", "arrow");
            RunUntil(() => Overlay.texture.width == 40);
            AssertLook(40, 32f, 0f, 1f);

            EditCfg("CursorSize", "64");
            EditCfg("HotspotX", "10");
            EditCfg("HotspotY", "5");
            RunUntil(() => Overlay.rectTransform.pivot.y < 1f);
            AssertLook(40, 64f, 0.25f, 0.75f);
            Assert.Contains("[arrow]\nSize = 64\nHotspotX = 10\nHotspotY = 5\n", Presets());

            EditCfg("CursorFile", "Default");
            RunUntil(() => Overlay.texture.width == 64);
            AssertLook(64, 32f, 0f, 1f);
            // The cfg's hotspot follows the newly chosen cursor's own preset, not the values last
            // typed for arrow.
            Assert.Contains("HotspotX = 0\n", Cfg());

            EditCfg("CursorFile", "arrow");
            RunUntil(() => Overlay.texture.width == 40);
            // Coming back to arrow brings back the 64 / (10, 5) preset saved for it above.
            AssertLook(40, 64f, 0.25f, 0.75f);
        }

        [Fact]
        public void ImagesAddedOrRemovedWhileRunningUpdateTheList()
        {
            File.WriteAllText(CfgPath, "[Cursor]\nCursorFile = arrow\n");
            Start("arrow.png");
            // No frames are run: a CursorFile already in the file is applied during Awake.
            Assert.Equal(40, Overlay.texture.width);

            AddImage("cross.png");
            RunUntil(() => Cfg().Contains("Default, arrow, cross\n"));
            Assert.Contains("# Acceptable values: Default, arrow, cross\n", Cfg());

            File.Delete(Path.Combine(CursorFolder, "arrow.png"));
            RunUntil(() => Overlay.texture.width == 64);
            Assert.Contains("# Acceptable values: Default, cross\n", Cfg());
            Assert.Contains("CursorFile = Default\n", Cfg());
            // Removing the chosen image falls back to Default and also drops that image's preset
            // section.
            Assert.DoesNotContain("[arrow]", Presets());
        }

        [Fact]
        public void LegacyCursorFileStartsAsItsListEntry()
        {
            File.WriteAllText(CfgPath, "[Cursor]\nCursorFile = arrow.png\n");
            Start("arrow.png");
            Assert.Contains("CursorFile = arrow\n", Cfg());
            Assert.Equal(40, Overlay.texture.width);
            Stop();

            File.WriteAllText(CfgPath, "[Cursor]\nCursorFile = gone.png\n");
            Start();
            Assert.Contains("CursorFile = Default\n", Cfg());
            Assert.Equal(64, Overlay.texture.width);
        }

        [Fact]
        public void GameCursorIsReplacedByATransparentOneAgainAfterASceneLoad()
        {
            Start();

            Rumble.SetCursor();
            Assert.Equal(CursorMode.ForceSoftware, Cursor.mode);
            Assert.All(Cursor.texture.GetPixels32(), pixel => Assert.Equal(0, pixel.a));

            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            // A second game call before any scene load sets nothing at all: the texture stays the
            // null set just above, so neither the game's white square nor the transparent cursor
            // was applied.
            Rumble.SetCursor();
            Assert.Null(Cursor.texture);

            // The stub raises sceneLoaded inside this call, so the very next game call is replaced
            // again.
            SceneManager.LoadScene("Level");
            Rumble.SetCursor();
            Assert.Equal(CursorMode.ForceSoftware, Cursor.mode);
            Assert.All(Cursor.texture.GetPixels32(), pixel => Assert.Equal(0, pixel.a));
        }

        [Fact]
        public void OverlayFollowsTheMouseAndHidesWithTheCursor()
        {
            Start();
            Mouse.current.WarpCursorPosition(new Vector2(300f, 200f));
            Engine.RunFrame();
            Assert.True(Overlay.enabled);
            Assert.Equal(new Vector3(300f, 200f, 0f), Overlay.rectTransform.position);

            Cursor.visible = false;
            Engine.RunFrame();
            Assert.False(Overlay.enabled);

            Cursor.visible = true;
            Mouse.current = null;
            Engine.RunFrame();
            // A missing mouse hides the overlay even while the cursor is visible.
            Assert.False(Overlay.enabled);
        }

        [Fact]
        public void SubPixelWarpsAddUpAndStayOnScreen()
        {
            Start();
            Mouse.current.WarpCursorPosition(new Vector2(100f, 100f));
            for (int i = 0; i < 5; i++)
            {
                // Mouse.WarpCursorPosition rounds to whole pixels, so 100.4 alone would round back
                // to 100 each time; reaching 102 (100 + 5 × 0.4) shows the patched warp carries
                // the fraction from one call to the next.
                PlayerInput.WarpCursorPosition(Mouse.current.position.ReadValue() + new Vector2(0.4f, 0f));
                Engine.RunFrame();
            }
            Assert.Equal(new Vector2(102f, 100f), Mouse.current.position.ReadValue());

            Engine.RunFrame();
            Engine.RunFrame();
            Engine.RunFrame();
            PlayerInput.WarpCursorPosition(new Vector2(5000f, -50f));
            // With a 1920 × 1080 screen, x is held at 1919, the last pixel column, and y at 0.
            Assert.Equal(new Vector2(1919f, 0f), Mouse.current.position.ReadValue());
        }

        [Fact]
        public void ModSettingsMenuShowsTheNewListAndKeepsOtherMods()
        {
            string otherCfg = Path.Combine(config, "other.mod.cfg");
            File.WriteAllText(otherCfg, "[General]\n# Acceptable values: a, b\nMode = a\n");
            Start();
            ModConfigGUI.RefreshMods();
            // The stub's RefreshMods skips paths it has already cached, so an updated list for
            // this plug-in's cfg can only come from the plug-in changing that entry itself.
            IDictionary cache = (IDictionary)typeof(ModConfigGUI).GetField("_cachedOptions", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            object otherOptions = cache[otherCfg];

            AddImage("cross.png");
            RunUntil(() => Cfg().Contains("Default, cross\n"));
            // Item 0 is the first "# Acceptable values:" line of the cfg, the CursorFile list.
            Assert.Equal(new[] { "Default", "cross" }, ((IList)cache[CfgPath])[0]);
            // The other mod's list must be the very same object, neither read again nor replaced.
            Assert.Same(otherOptions, cache[otherCfg]);
        }

        [Fact]
        public void PerCursorSettingsAreReadLeniently()
        {
            Directory.CreateDirectory(CursorFolder);
            File.WriteAllText(Path.Combine(CursorFolder, "PerCursorSettings.ini"),
                "Size = 99\n[Default]\nSize = 600\nColor = red\nHotspotX = abc\nHotspotY = 3\n[]\nHotspotY = 7\n[default]\nHotspotX = -5000\n");
            Start();
            // Size 99 sits before any section and is ignored; 600 becomes 512; Color and "abc" are
            // skipped; the empty section's HotspotY 7 is ignored; "[default]" still reaches
            // Default, and its -5000 becomes -2048.
            Assert.Contains("[Default]\nSize = 512\nHotspotX = -2048\nHotspotY = 3\n", Presets());
            Assert.Contains("CursorSize = 512\n", Cfg());
            Assert.Contains("HotspotX = -2048\n", Cfg());
        }

        [Fact]
        public void UndecodableImageFallsBackToTheBuiltInCursor()
        {
            Directory.CreateDirectory(CursorFolder);
            File.WriteAllText(Path.Combine(CursorFolder, "broken.png"), "not a png");
            File.WriteAllText(CfgPath, "[Cursor]\nCursorFile = broken\n");
            Start();
            // An image that does not decode keeps its name in the cfg, but the overlay shows the
            // 64-pixel built-in cursor.
            Assert.Contains("CursorFile = broken\n", Cfg());
            Assert.Equal(64, Overlay.texture.width);
        }
    }
}
