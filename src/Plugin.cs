/*
 * Replaces the game's cursor with a software overlay: a top-most screen-space canvas draws a
 * RawImage at the mouse position, and a Harmony prefix on Rumble.SetCursor swaps the OS cursor for
 * a transparent texture. Cursor images come from a config folder and appear as a CursorFile
 * dropdown. Size and hotspot are remembered per image in a separate ini file and copied into the
 * shared cfg entries whenever the selection changes. File watchers and SettingChanged handlers
 * only raise flags, and Update handles them on the main thread in a fixed order that ends with
 * rebuilding the overlay texture.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BetterMouseCursor
{
    [BepInPlugin("valtafen.bettermousecursor", "BetterMouseCursor", "1.3.1.0")]
    [BepInProcess("Mycopunk.exe")]
    [MycoModAttribute(null, ModFlags.ClientOnly)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Hides the base Logger so static methods can log; Awake assigns it before anything else
        /// runs.
        /// </summary>
        internal static new ManualLogSource Logger;

        private const string DefaultOption = "Default";
        /// <summary>
        /// Counts the "Default" entry too, so at most 99 images can be listed.
        /// </summary>
        private const int MaxCursorOptions = 100;
        private const string ConfigFileName = "valtafen.bettermousecursor.cfg";
        private const string PresetsFileName = "PerCursorSettings.ini";
        private const float DefaultCursorSize = 32f;

        /// <summary>
        /// Option whose preset the CursorSize and Hotspot entries currently hold; while it is null,
        /// CaptureActivePreset does nothing.
        /// </summary>
        private static string activeCursorOption;
        /// <summary>
        /// True while ApplyPreset writes the cfg entries, so those writes are not mistaken for user
        /// edits and captured.
        /// </summary>
        private static bool applyingPreset;
        private static bool pendingCursorSwitch;
        private static bool pendingPresetCapture;

        private const string CursorFileDescription = "Cursor image. \"Default\" is the built-in arrow; every other entry is an image found in BepInEx/config/BetterMouseCursor/ with its file extension hidden. PNG and JPG are supported. Add or remove images in that folder and the list updates live. Each cursor keeps its own CursorSize and hotspot.";

        /// <summary>
        /// These references are replaced whenever RebindConfigEntries clears and rebinds the
        /// config.
        /// </summary>
        private static ConfigEntry<string> cursorFileCfg;
        private static ConfigEntry<float> cursorSizeCfg;
        private static ConfigEntry<int> hotspotXCfg;
        private static ConfigEntry<int> hotspotYCfg;

        /// <summary>
        /// The reflection lookup runs at most once; if the hooks are not found, the delegates below
        /// stay null and refreshing does nothing.
        /// </summary>
        private static bool msmRefreshResolved;
        private static Action msmRefreshMods;
        private static Action msmInvalidateOptions;

        private static FileSystemWatcher configWatcher;
        private static FileSystemWatcher cursorFolderWatcher;
        /// <summary>
        /// Volatile because FileSystemWatcher raises its events on worker threads, while Update
        /// reads the flags on the main thread.
        /// </summary>
        private static volatile bool pendingConfigReload;
        private static volatile bool pendingFolderRescan;
        private static volatile bool pendingWatcherRestart;
        private static bool rebuildPending;

        /// <summary>
        /// A value of 2 means the transparent OS cursor is in place; resetting it to 0 makes the
        /// next SetCursor call apply it again.
        /// </summary>
        private static int appliedCursorMode;
        private static Texture2D overlayTex;
        private static Texture2D transparentTex;
        private static RawImage overlayImage;
        /// <summary>
        /// Screen position the warp prefix last produced; LateUpdate uses it during a frame in
        /// which a warp happened.
        /// </summary>
        private static Vector2 floatCursorPos;

        private static readonly string[] SupportedExtensions = new string[] { ".png", ".jpg", ".jpeg" };
        private static readonly Dictionary<string, CursorPreset> presets = new Dictionary<string, CursorPreset>(StringComparer.OrdinalIgnoreCase);
        private static string[] cursorOptions = new string[] { DefaultOption };
        /// <summary>
        /// Maps each dropdown name to its file name inside CursorFolder.
        /// </summary>
        private static Dictionary<string, string> cursorFilesByOption = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static float cursorSize = DefaultCursorSize;
        /// <summary>
        /// Hotspot as a fraction of the texture size, with (0,0) at the top-left; hotspot values
        /// outside the image give fractions outside 0..1.
        /// </summary>
        private static Vector2 hotspot = Vector2.zero;
        /// <summary>
        /// Starts at -10 so the first warp is never counted as following a recent one (frameCount
        /// minus -10 is more than 2).
        /// </summary>
        private static int lastWarpFrame = -10;

        private static string CursorFolder
        {
            get { return Path.Combine(Paths.ConfigPath, "BetterMouseCursor"); }
        }

        private static string PresetsPath
        {
            get { return Path.Combine(CursorFolder, PresetsFileName); }
        }

        private void Awake()
        {
            Logger = base.Logger;
            Logger.LogInfo("BetterMouseCursor loading...");

            // The CursorFile value saved before the dropdown existed is read from the raw cfg text before
            // binding, so it can be migrated to its dropdown entry once the list exists.
            string legacyCursorFile = ReadRawConfigValue("Cursor", "CursorFile");

            // The image list must exist before binding, because it becomes the AcceptableValueList
            // of the CursorFile entry.
            cursorOptions = BuildCursorOptions(out cursorFilesByOption);
            BindConfigEntries(cursorOptions);
            MigrateLegacyCursorFile(legacyCursorFile);

            // Presets for images that are no longer in the folder are dropped right after loading.
            LoadPresets();
            PrunePresets();

            // A cursor without a saved preset takes over the values the cfg entries currently hold.
            string active = (cursorFileCfg.Value ?? DefaultOption).Trim();
            if (!presets.ContainsKey(active))
            {
                activeCursorOption = active;
                CaptureActivePreset();
            }
            // The SettingChanged handlers are not attached yet, so these startup writes queue no
            // capture or rebuild.
            ApplyPreset(active);
            SavePresets();
            base.Config.Save();

            // Attached only now; from here on, every change to an entry sets flags that Update
            // handles.
            SetSettingChangedHandlers(true);

            try
            {
                // Watches only this plugin's cfg file. Edits made outside the game set
                // pendingConfigReload, and the reload in Update raises SettingChanged for any
                // changed entries.
                configWatcher = new FileSystemWatcher(Paths.ConfigPath, ConfigFileName)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
                    EnableRaisingEvents = true
                };
                configWatcher.Changed += OnConfigFileChanged;
                configWatcher.Created += OnConfigFileChanged;
                configWatcher.Renamed += OnConfigFileChanged;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not start config file watcher: " + ex.Message);
            }
            StartCursorFolderWatcher();

            // Applies the two attribute-marked prefixes declared in this class.
            Harmony.CreateAndPatchAll(typeof(Plugin));

            // Re-assert our cursor after each scene load.
            SceneManager.sceneLoaded += delegate (Scene scene, LoadSceneMode mode) { appliedCursorMode = 0; };

            // The overlay must exist before RebuildCursor so that the first texture, size and
            // pivot are applied to it.
            CreateOverlay();
            RebuildCursor();

            Logger.LogInfo("BetterMouseCursor initialized.");
        }

        /// <summary>
        /// Unhooks and disposes both watchers so no more events arrive after the plugin is
        /// destroyed.
        /// </summary>
        private void OnDestroy()
        {
            if (configWatcher != null)
            {
                configWatcher.EnableRaisingEvents = false;
                configWatcher.Changed -= OnConfigFileChanged;
                configWatcher.Created -= OnConfigFileChanged;
                configWatcher.Renamed -= OnConfigFileChanged;
                configWatcher.Dispose();
                configWatcher = null;
            }
            StopCursorFolderWatcher();
        }

        /// <summary>
        /// Stops any previous watcher first, so restarting after an Error event never leaves two
        /// watchers running. The folder is created because FileSystemWatcher needs an existing
        /// directory. No name filter is set; OnCursorFolderChanged does the filtering.
        /// </summary>
        private void StartCursorFolderWatcher()
        {
            StopCursorFolderWatcher();
            try
            {
                Directory.CreateDirectory(CursorFolder);
                cursorFolderWatcher = new FileSystemWatcher(CursorFolder)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
                    EnableRaisingEvents = true
                };
                cursorFolderWatcher.Created += OnCursorFolderChanged;
                cursorFolderWatcher.Deleted += OnCursorFolderChanged;
                cursorFolderWatcher.Renamed += OnCursorFolderChanged;
                cursorFolderWatcher.Changed += OnCursorFolderChanged;
                cursorFolderWatcher.Error += OnCursorFolderWatcherError;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not start cursor folder watcher: " + ex.Message + " — the CursorFile list will only update on restart.");
            }
        }

        /// <summary>
        /// Errors while stopping are only logged, and the field is cleared in every case.
        /// </summary>
        private void StopCursorFolderWatcher()
        {
            if (cursorFolderWatcher == null) return;
            try
            {
                cursorFolderWatcher.EnableRaisingEvents = false;
                cursorFolderWatcher.Created -= OnCursorFolderChanged;
                cursorFolderWatcher.Deleted -= OnCursorFolderChanged;
                cursorFolderWatcher.Renamed -= OnCursorFolderChanged;
                cursorFolderWatcher.Changed -= OnCursorFolderChanged;
                cursorFolderWatcher.Error -= OnCursorFolderWatcherError;
                cursorFolderWatcher.Dispose();
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not stop cursor folder watcher: " + ex.Message);
            }
            cursorFolderWatcher = null;
        }

        /// <summary>
        /// The ranges match the clamps in LoadPresets and RebuildCursor. RebindConfigEntries clears
        /// the config before calling this again, so a new option list takes effect.
        /// </summary>
        private void BindConfigEntries(string[] options)
        {
            cursorSizeCfg = base.Config.Bind("Cursor", "CursorSize", DefaultCursorSize,
                new ConfigDescription("Cursor size in pixels, for the cursor selected in CursorFile. Remembered per cursor.",
                    new AcceptableValueRange<float>(8f, 512f)));
            hotspotXCfg = base.Config.Bind("Cursor", "HotspotX", 0,
                new ConfigDescription("Click point X in source-image pixels, measured from the image's top-left corner. 0 = left edge. For a centered crosshair in a 256px image use 128. Values far outside the image are allowed for irregular art. Scales with CursorSize automatically. Remembered per cursor.",
                    new AcceptableValueRange<int>(-2048, 2048)));
            hotspotYCfg = base.Config.Bind("Cursor", "HotspotY", 0,
                new ConfigDescription("Click point Y in source-image pixels, measured from the image's top-left corner. 0 = top edge. For a centered crosshair in a 256px image use 128. Values far outside the image are allowed for irregular art. Scales with CursorSize automatically. Remembered per cursor.",
                    new AcceptableValueRange<int>(-2048, 2048)));
            cursorFileCfg = base.Config.Bind("Cursor", "CursorFile", DefaultOption,
                new ConfigDescription(CursorFileDescription, new AcceptableValueList<string>(options)));
        }

        /// <summary>
        /// Detaching lets RebindConfigEntries restore values without queueing a capture or a cursor
        /// switch.
        /// </summary>
        private static void SetSettingChangedHandlers(bool attach)
        {
            if (attach)
            {
                cursorFileCfg.SettingChanged += OnCursorFileChanged;
                cursorSizeCfg.SettingChanged += OnCursorLookChanged;
                hotspotXCfg.SettingChanged += OnCursorLookChanged;
                hotspotYCfg.SettingChanged += OnCursorLookChanged;
            }
            else
            {
                cursorFileCfg.SettingChanged -= OnCursorFileChanged;
                cursorSizeCfg.SettingChanged -= OnCursorLookChanged;
                hotspotXCfg.SettingChanged -= OnCursorLookChanged;
                hotspotYCfg.SettingChanged -= OnCursorLookChanged;
            }
        }

        /// <summary>
        /// Only flags the change; the preset swap itself happens in Update through
        /// SwitchCursorPreset.
        /// </summary>
        private static void OnCursorFileChanged(object sender, EventArgs e)
        {
            pendingCursorSwitch = true;
            rebuildPending = true;
        }

        /// <summary>
        /// A user edit to CursorSize saves the new values under activeCursorOption. Writes made by
        /// ApplyPreset only request a rebuild.
        /// </summary>
        private static void OnCursorLookChanged(object sender, EventArgs e)
        {
            if (!applyingPreset)
            {
                pendingPresetCapture = true;
            }
            rebuildPending = true;
        }

        /// <summary>
        /// Runs on a watcher thread, so it only sets a flag for Update.
        /// </summary>
        private void OnConfigFileChanged(object sender, FileSystemEventArgs e)
        {
            pendingConfigReload = true;
        }

        /// <summary>
        /// Non-image files are ignored. For example, writing PerCursorSettings.ini into this same
        /// folder raises events but does not trigger a rescan.
        /// </summary>
        private void OnCursorFolderChanged(object sender, FileSystemEventArgs e)
        {
            bool relevant = IsSupportedImage(e.Name);
            if (!relevant)
            {
                // Renaming arrow.png to arrow.bak fails the new-name check but matches on the old
                // name, so the removal is still noticed.
                RenamedEventArgs renamed = e as RenamedEventArgs;
                relevant = renamed != null && IsSupportedImage(renamed.OldName);
            }
            if (!relevant) return;
            pendingFolderRescan = true;
        }

        /// <summary>
        /// The check ignores letter case, so "Arrow.PNG" matches ".png"; a name with no extension
        /// never matches.
        /// </summary>
        private static bool IsSupportedImage(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            return Array.IndexOf(SupportedExtensions, Path.GetExtension(name).ToLowerInvariant()) >= 0;
        }

        /// <summary>
        /// An Error event can leave the watcher no longer reporting changes, so Update recreates it
        /// and rescans the folder.
        /// </summary>
        private void OnCursorFolderWatcherError(object sender, ErrorEventArgs e)
        {
            pendingWatcherRestart = true;
        }

        /// <summary>
        /// The order matters. The cfg reload comes first so that its SettingChanged flags are
        /// handled in the same frame. A watcher restart forces a rescan. Edits are captured before
        /// a switch reads presets. The rebuild runs last so it sees the values that were just
        /// applied.
        /// </summary>
        private void Update()
        {
            if (pendingConfigReload)
            {
                pendingConfigReload = false;
                base.Config.Reload();
            }
            if (pendingWatcherRestart)
            {
                pendingWatcherRestart = false;
                Logger.LogWarning("Cursor folder watcher dropped — restarting it.");
                StartCursorFolderWatcher();
                pendingFolderRescan = true;
            }
            if (pendingFolderRescan)
            {
                pendingFolderRescan = false;
                RescanCursorOptions();
            }
            if (pendingPresetCapture)
            {
                pendingPresetCapture = false;
                CaptureActivePreset();
            }
            if (pendingCursorSwitch)
            {
                pendingCursorSwitch = false;
                SwitchCursorPreset();
            }
            if (rebuildPending)
            {
                rebuildPending = false;
                RebuildCursor();
            }
        }

        /// <summary>
        /// Reads a minimal ini format. Section names are matched ignoring case, and a repeated
        /// section merges into the same preset. Keys that appear before any section or after an
        /// empty "[]" are ignored. Values that cannot be parsed keep the preset defaults (32, 0,
        /// 0), and parsed values are clamped to the cfg ranges. For example, "[arrow]" followed by
        /// "Size = 600" gives Size 512.
        /// </summary>
        private static void LoadPresets()
        {
            presets.Clear();
            try
            {
                if (!File.Exists(PresetsPath)) return;
                CursorPreset current = null;
                foreach (string rawLine in File.ReadLines(PresetsPath))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line[0] == '#')
                    {
                        continue;
                    }
                    if (line[0] == '[' && line[line.Length - 1] == ']')
                    {
                        string section = line.Substring(1, line.Length - 2).Trim();
                        if (section.Length == 0)
                        {
                            current = null;
                        }
                        else if (!presets.TryGetValue(section, out current))
                        {
                            current = new CursorPreset();
                            presets[section] = current;
                        }
                        continue;
                    }
                    if (current == null) continue;
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    if (string.Equals(key, "Size", StringComparison.OrdinalIgnoreCase))
                    {
                        float size;
                        if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out size))
                        {
                            current.Size = Mathf.Clamp(size, 8f, 512f);
                        }
                    }
                    else if (string.Equals(key, "HotspotX", StringComparison.OrdinalIgnoreCase))
                    {
                        int x;
                        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out x))
                        {
                            current.HotspotX = Mathf.Clamp(x, -2048, 2048);
                        }
                    }
                    else if (string.Equals(key, "HotspotY", StringComparison.OrdinalIgnoreCase))
                    {
                        int y;
                        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out y))
                        {
                            current.HotspotY = Mathf.Clamp(y, -2048, 2048);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A read failure discards any partly parsed presets, so nothing half-loaded
                // survives.
                Logger.LogWarning("Could not read '" + PresetsPath + "': " + ex.Message + " — per-cursor settings start fresh.");
                presets.Clear();
            }
        }

        /// <summary>
        /// Presets are written in dropdown order, and only for options that are currently listed
        /// and have a preset. Invariant culture makes "48.5" read back the same way in LoadPresets.
        /// </summary>
        private static void SavePresets()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# BetterMouseCursor — size and hotspot remembered per cursor.");
                sb.AppendLine("# Written automatically as you edit settings in game.");
                sb.AppendLine("# Delete a section to reset that cursor to defaults.");
                foreach (string option in cursorOptions)
                {
                    CursorPreset preset;
                    if (!presets.TryGetValue(option, out preset)) continue;
                    sb.AppendLine();
                    sb.AppendLine("[" + option + "]");
                    sb.AppendLine("Size = " + preset.Size.ToString(CultureInfo.InvariantCulture));
                    sb.AppendLine("HotspotX = " + preset.HotspotX.ToString(CultureInfo.InvariantCulture));
                    sb.AppendLine("HotspotY = " + preset.HotspotY.ToString(CultureInfo.InvariantCulture));
                }
                Directory.CreateDirectory(CursorFolder);
                File.WriteAllText(PresetsPath, sb.ToString());
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not write '" + PresetsPath + "': " + ex.Message + " — per-cursor settings will not persist.");
            }
        }

        /// <summary>
        /// Replaces the active cursor's preset with the current cfg values and rewrites the presets
        /// file on every call.
        /// </summary>
        private static void CaptureActivePreset()
        {
            if (activeCursorOption == null) return;
            presets[activeCursorOption] = new CursorPreset
            {
                Size = cursorSizeCfg.Value,
                HotspotX = hotspotXCfg.Value,
                HotspotY = hotspotYCfg.Value
            };
            SavePresets();
        }

        /// <summary>
        /// An option with no preset gets a new default one (size 32, hotspot 0,0). The try/finally
        /// clears applyingPreset even if a setter throws.
        /// </summary>
        private static void ApplyPreset(string option)
        {
            activeCursorOption = option;
            CursorPreset preset;
            if (!presets.TryGetValue(option, out preset))
            {
                preset = new CursorPreset();
                presets[option] = preset;
            }
            applyingPreset = true;
            try
            {
                cursorSizeCfg.Value = preset.Size;
                hotspotXCfg.Value = preset.HotspotX;
                hotspotYCfg.Value = preset.HotspotY;
            }
            finally
            {
                applyingPreset = false;
            }
        }

        /// <summary>
        /// Stale keys are collected first, because removing from the dictionary while enumerating
        /// its Keys would throw.
        /// </summary>
        private static void PrunePresets()
        {
            HashSet<string> known = new HashSet<string>(cursorOptions, StringComparer.OrdinalIgnoreCase);
            List<string> stale = new List<string>();
            foreach (string key in presets.Keys)
            {
                if (!known.Contains(key)) stale.Add(key);
            }
            foreach (string key in stale)
            {
                presets.Remove(key);
                Logger.LogInfo("Cursor '" + key + "' is gone — dropped its saved size and hotspot.");
            }
        }

        /// <summary>
        /// A selection that differs from the active one only in letter case is not a switch.
        /// Otherwise the old cursor's values are saved, the new preset is loaded into the cfg, and
        /// the menu is refreshed so it shows the new size and hotspot.
        /// </summary>
        private void SwitchCursorPreset()
        {
            string selected = (cursorFileCfg.Value ?? DefaultOption).Trim();
            if (string.Equals(selected, activeCursorOption, StringComparison.OrdinalIgnoreCase)) return;
            CaptureActivePreset();
            ApplyPreset(selected);
            SavePresets();
            base.Config.Save();
            RefreshModSettingsMenu();
        }

        /// <summary>
        /// "Default" always comes first. Files are sorted case-insensitively so the list order
        /// stays stable across rescans. An image is named by its file name without the extension
        /// unless that name is empty, "Default", or already taken, in which case the full file name
        /// is used. For example, arrow.jpg and arrow.png become "arrow" and "arrow.png".
        /// </summary>
        private static string[] BuildCursorOptions(out Dictionary<string, string> filesByOption)
        {
            filesByOption = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<string> options = new List<string> { DefaultOption };
            string[] files;
            try
            {
                Directory.CreateDirectory(CursorFolder);
                files = Directory.GetFiles(CursorFolder);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not scan '" + CursorFolder + "': " + ex.Message);
                return options.ToArray();
            }
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (string path in files)
            {
                string fileName = Path.GetFileName(path);
                if (!IsSupportedImage(fileName)) continue;
                if (fileName.IndexOf(',') >= 0)
                {
                    Logger.LogWarning("Skipping '" + fileName + "': commas break ModSettingsMenu's dropdown list.");
                    continue;
                }
                // Because Default takes one slot, the warning reports MaxCursorOptions - 1 images.
                if (options.Count >= MaxCursorOptions)
                {
                    Logger.LogWarning(string.Format("More than {0} images in '{1}' — the rest are not listed in the CursorFile dropdown.", MaxCursorOptions - 1, CursorFolder));
                    break;
                }
                string option = Path.GetFileNameWithoutExtension(fileName);
                if (option.Length == 0 || filesByOption.ContainsKey(option) || string.Equals(option, DefaultOption, StringComparison.OrdinalIgnoreCase))
                {
                    option = fileName;
                }
                // The fallback name can also be taken, for instance when file names differ only in
                // letter case on a case-sensitive file system; that file is then skipped.
                if (filesByOption.ContainsKey(option))
                {
                    Logger.LogWarning("Skipping '" + fileName + "': its dropdown name is already taken.");
                    continue;
                }
                filesByOption[option] = fileName;
                options.Add(option);
            }
            return options.ToArray();
        }

        /// <summary>
        /// Comparing with ordinal rules means a rename that changes only letter case still counts
        /// as a change. The rebuild is requested even when the list is unchanged, so an image
        /// overwritten under the same name is reloaded.
        /// </summary>
        private void RescanCursorOptions()
        {
            string[] options = BuildCursorOptions(out cursorFilesByOption);
            bool changed = options.Length != cursorOptions.Length;
            for (int i = 0; !changed && i < options.Length; i++)
            {
                changed = !string.Equals(options[i], cursorOptions[i], StringComparison.Ordinal);
            }
            if (changed)
            {
                RebindConfigEntries(options);
                PrunePresets();
                SavePresets();
                // The selection may have fallen back to Default during the rebind, so Update
                // checks whether a preset swap is needed.
                pendingCursorSwitch = true;
            }
            rebuildPending = true;
        }

        /// <summary>
        /// The current values are saved first because Clear drops the bound entries.
        /// SaveOnConfigSet is turned off so intermediate states are not written, and a single Save
        /// follows afterwards. A selection that is no longer listed is not restored.
        /// </summary>
        private void RebindConfigEntries(string[] options)
        {
            string file = cursorFileCfg.Value;
            float size = cursorSizeCfg.Value;
            int hotspotX = hotspotXCfg.Value;
            int hotspotY = hotspotYCfg.Value;
            SetSettingChangedHandlers(false);
            bool saveOnSet = base.Config.SaveOnConfigSet;
            base.Config.SaveOnConfigSet = false;
            try
            {
                base.Config.Clear();
                BindConfigEntries(options);
                if (Array.IndexOf(options, file) >= 0)
                {
                    cursorFileCfg.Value = file;
                }
                else if (!string.Equals(file, DefaultOption, StringComparison.Ordinal))
                {
                    Logger.LogInfo("Cursor image '" + file + "' is gone — falling back to Default.");
                }
                cursorSizeCfg.Value = size;
                hotspotXCfg.Value = hotspotX;
                hotspotYCfg.Value = hotspotY;
            }
            finally
            {
                base.Config.SaveOnConfigSet = saveOnSet;
                SetSettingChangedHandlers(true);
            }
            // This is assigned before the caller's PrunePresets and SavePresets run, so both of
            // those use the new list.
            cursorOptions = options;
            base.Config.Save();
            RefreshModSettingsMenu();
        }

        /// <summary>
        /// The hooks are resolved lazily on the first refresh. The menu's cached options are
        /// dropped before RefreshMods, so it rebuilds the entries from the new option list.
        /// </summary>
        private static void RefreshModSettingsMenu()
        {
            if (!msmRefreshResolved)
            {
                msmRefreshResolved = true;
                ResolveModSettingsMenuHooks();
            }
            try
            {
                msmInvalidateOptions?.Invoke();
                msmRefreshMods?.Invoke();
            }
            catch (Exception ex)
            {
                Logger.LogWarning("ModSettingsMenu refresh failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Looks up ModConfigGUI by name through reflection: a public static parameterless
        /// RefreshMods and a non-public static IDictionary field named _cachedOptions. If either
        /// one is missing, the related delegate stays null.
        /// </summary>
        private static void ResolveModSettingsMenuHooks()
        {
            try
            {
                Type guiType = AccessTools.TypeByName("ModConfigGUI");
                if (guiType == null)
                {
                    Logger.LogInfo("ModSettingsMenu not installed — the CursorFile list still updates in the .cfg, there is just no menu to refresh.");
                    return;
                }
                MethodInfo refresh = guiType.GetMethod("RefreshMods", BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null);
                if (refresh != null)
                {
                    msmRefreshMods = (Action)Delegate.CreateDelegate(typeof(Action), refresh);
                }
                FieldInfo cache = guiType.GetField("_cachedOptions", BindingFlags.Static | BindingFlags.NonPublic);
                if (cache != null && typeof(IDictionary).IsAssignableFrom(cache.FieldType))
                {
                    msmInvalidateOptions = InvalidateOurCachedOptions(cache);
                }
                if (msmRefreshMods == null || msmInvalidateOptions == null)
                {
                    Logger.LogWarning("This ModSettingsMenu version does not expose the hooks needed to refresh its dropdown live — restart the game after adding or removing cursor images.");
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not hook ModSettingsMenu: " + ex.Message + " — restart the game after adding or removing cursor images.");
            }
        }

        /// <summary>
        /// Returns a closure that removes only the cache keys whose file name is this plugin's cfg
        /// file, leaving the entries of other mods alone. Non-string keys are skipped. Matching
        /// keys are gathered first because the dictionary cannot be changed while it is enumerated.
        /// </summary>
        private static Action InvalidateOurCachedOptions(FieldInfo cacheField)
        {
            return () =>
            {
                IDictionary cache = cacheField.GetValue(null) as IDictionary;
                if (cache == null) return;
                List<object> ours = new List<object>();
                foreach (object key in cache.Keys)
                {
                    string path = key as string;
                    if (path != null && string.Equals(Path.GetFileName(path), ConfigFileName, StringComparison.OrdinalIgnoreCase))
                    {
                        ours.Add(key);
                    }
                }
                foreach (object key in ours)
                {
                    cache.Remove(key);
                }
            };
        }

        /// <summary>
        /// Parses the cfg text directly and returns the first value found for the key in the named
        /// section. For example, "[Cursor]" followed by "CursorFile = arrow.png" returns
        /// "arrow.png". It returns null if the file is missing, the key is absent or reading fails.
        /// </summary>
        private static string ReadRawConfigValue(string section, string key)
        {
            try
            {
                string path = Path.Combine(Paths.ConfigPath, ConfigFileName);
                if (!File.Exists(path)) return null;
                bool inSection = false;
                foreach (string rawLine in File.ReadLines(path))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    if (line[0] == '[' && line[line.Length - 1] == ']')
                    {
                        inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                        continue;
                    }
                    if (!inSection) continue;
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    if (string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        return line.Substring(eq + 1).Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not read existing config value [" + section + "] " + key + ": " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Acts only when the old value was a real image and binding left CursorFile at Default.
        /// Any directory part is stripped and the result is matched against the scanned files
        /// ignoring case, so "images/arrow.png" maps to the option for arrow.png, which is usually
        /// "arrow".
        /// </summary>
        private static void MigrateLegacyCursorFile(string legacy)
        {
            if (string.IsNullOrEmpty(legacy)) return;
            if (string.Equals(legacy, DefaultOption, StringComparison.OrdinalIgnoreCase)) return;
            if (!string.Equals(cursorFileCfg.Value, DefaultOption, StringComparison.Ordinal)) return;
            string legacyName = Path.GetFileName(legacy);
            foreach (KeyValuePair<string, string> entry in cursorFilesByOption)
            {
                if (string.Equals(entry.Value, legacyName, StringComparison.OrdinalIgnoreCase))
                {
                    cursorFileCfg.Value = entry.Key;
                    Logger.LogInfo("Migrated CursorFile '" + legacy + "' to dropdown entry '" + entry.Key + "'.");
                    return;
                }
            }
            Logger.LogWarning("Previous CursorFile '" + legacy + "' is not an image in '" + CursorFolder + "' — reset to Default. Copy the image into that folder to pick it from the dropdown.");
        }

        /// <summary>
        /// The new texture is loaded before the old one is destroyed. The hotspot is normalized
        /// against the loaded image, so a 256px image with hotspot (128,128) gives (0.5,0.5). The
        /// pivot's y is flipped because UI pivots count from the bottom: hotspot (0,0) gives pivot
        /// (0,1), which puts the image's top-left corner at the mouse. The image is always drawn
        /// square at cursorSize, whatever its aspect ratio.
        /// </summary>
        private static void RebuildCursor()
        {
            cursorSize = Mathf.Clamp(cursorSizeCfg.Value, 8f, 512f);
            Texture2D texture = LoadConfiguredTexture();
            if (overlayTex != null)
            {
                UnityEngine.Object.Destroy(overlayTex);
            }
            overlayTex = texture;
            hotspot = new Vector2((float)hotspotXCfg.Value / overlayTex.width, (float)hotspotYCfg.Value / overlayTex.height);
            if (overlayImage != null)
            {
                overlayImage.texture = overlayTex;
                overlayImage.rectTransform.sizeDelta = new Vector2(cursorSize, cursorSize);
                overlayImage.rectTransform.pivot = new Vector2(hotspot.x, 1f - hotspot.y);
            }
            // Forces the next SetCursor call to set the transparent OS cursor again.
            appliedCursorMode = 0;
            Logger.LogInfo(string.Format("Cursor rebuilt: file='{0}' size={1} hotspot=({2:F2},{3:F2})", cursorFileCfg.Value, cursorSize, hotspot.x, hotspot.y));
        }

        /// <summary>
        /// An empty value or Default uses the built-in arrow. An unlisted option, an unreadable
        /// file or undecodable bytes also fall back to it, with a warning. On success, LoadImage
        /// resizes the 2x2 placeholder texture to the image's dimensions.
        /// </summary>
        private static Texture2D LoadConfiguredTexture()
        {
            string option = (cursorFileCfg.Value ?? "").Trim();
            if (option.Length == 0 || string.Equals(option, DefaultOption, StringComparison.OrdinalIgnoreCase))
            {
                return LoadBuiltInTexture();
            }
            string fileName;
            if (!cursorFilesByOption.TryGetValue(option, out fileName))
            {
                Logger.LogWarning("CursorFile '" + option + "' is not an image in '" + CursorFolder + "' — using built-in cursor.");
                return LoadBuiltInTexture();
            }
            try
            {
                byte[] bytes = File.ReadAllBytes(Path.Combine(CursorFolder, fileName));
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (ImageConversion.LoadImage(texture, bytes))
                {
                    return texture;
                }
                UnityEngine.Object.Destroy(texture);
                Logger.LogWarning("CursorFile '" + fileName + "' is not a decodable image — using built-in cursor.");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Failed to load CursorFile '" + fileName + "': " + ex.Message + " — using built-in cursor.");
            }
            return LoadBuiltInTexture();
        }

        /// <summary>
        /// LoadRawTextureData needs exactly 64*64*4 bytes for a 64x64 RGBA32 texture. A new texture
        /// is made on each call, and RebuildCursor destroys the previous one.
        /// </summary>
        private static Texture2D LoadBuiltInTexture()
        {
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            texture.LoadRawTextureData(CursorData_Normal.RawPixels);
            texture.Apply(false, false);
            return texture;
        }

        /// <summary>
        /// Created once and cached. The 1024 default Color32 values (32*32) all have zero alpha, so
        /// the OS cursor is invisible.
        /// </summary>
        private static Texture2D GetTransparentTexture()
        {
            if (transparentTex == null)
            {
                transparentTex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
                transparentTex.SetPixels32(new Color32[1024]);
                transparentTex.Apply(false, false);
            }
            return transparentTex;
        }

        /// <summary>
        /// Returning false skips the game's own SetCursor entirely. The transparent software cursor
        /// is set only when appliedCursorMode has been reset.
        /// </summary>
        [HarmonyPatch(typeof(Rumble), "SetCursor")]
        [HarmonyPrefix]
        private static bool SetCursor_Prefix()
        {
            if (appliedCursorMode != 2)
            {
                appliedCursorMode = 2;
                Cursor.SetCursor(GetTransparentTexture(), Vector2.zero, CursorMode.ForceSoftware);
            }
            return false;
        }

        /// <summary>
        /// If another warp happened within the last two frames, the difference between the
        /// requested position and the current mouse reading is added to the stored float position.
        /// Otherwise the requested position is taken as-is. For example, a stored (500.4,300), a
        /// reading of (500,300) and a request of (501,300) give (501.4,300). The result is clamped
        /// to the screen.
        /// </summary>
        [HarmonyPatch(typeof(PlayerInput), "WarpCursorPosition")]
        [HarmonyPrefix]
        private static void WarpCursorPosition_Prefix(ref Vector2 screenPosition)
        {
            if (Time.frameCount - lastWarpFrame <= 2 && Mouse.current != null)
            {
                Vector2 delta = screenPosition - Mouse.current.position.ReadValue();
                floatCursorPos += delta;
            }
            else
            {
                floatCursorPos = screenPosition;
            }
            floatCursorPos.x = Mathf.Clamp(floatCursorPos.x, 0f, Screen.width - 1);
            floatCursorPos.y = Mathf.Clamp(floatCursorPos.y, 0f, Screen.height - 1);
            lastWarpFrame = Time.frameCount;
            screenPosition = floatCursorPos;
        }

        /// <summary>
        /// The overlay is shown only when the game leaves Cursor.visible on and a mouse exists. In
        /// a frame with a warp, it uses the position the warp prefix computed instead of the device
        /// reading.
        /// </summary>
        private void LateUpdate()
        {
            if (overlayImage == null) return;
            bool visible = Cursor.visible && Mouse.current != null;
            if (overlayImage.enabled != visible)
            {
                overlayImage.enabled = visible;
            }
            if (visible)
            {
                Vector2 position = lastWarpFrame == Time.frameCount ? floatCursorPos : Mouse.current.position.ReadValue();
                overlayImage.rectTransform.position = new Vector3(position.x, position.y, 0f);
            }
        }

        /// <summary>
        /// DontDestroyOnLoad keeps the overlay across scene loads. A sorting order of 32767, the
        /// largest allowed, draws it above other canvases. raycastTarget is off so the image never
        /// blocks UI clicks, and it stays hidden until LateUpdate enables it.
        /// </summary>
        private static void CreateOverlay()
        {
            GameObject root = new GameObject("BetterMouseCursorOverlay");
            UnityEngine.Object.DontDestroyOnLoad(root);
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32767;
            GameObject cursorObject = new GameObject("Cursor");
            cursorObject.transform.SetParent(root.transform, false);
            overlayImage = cursorObject.AddComponent<RawImage>();
            overlayImage.raycastTarget = false;
            overlayImage.enabled = false;
        }

        /// <summary>
        /// The defaults (size 32, hotspot 0,0) apply to a cursor with no saved section and to keys
        /// that fail to parse.
        /// </summary>
        private sealed class CursorPreset
        {
            public int HotspotX;
            public int HotspotY;
            public float Size = DefaultCursorSize;
        }
    }
}
