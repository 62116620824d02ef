/*
 * Hides chosen starting characters in the hub in two ways: it filters the game's
 * character-selection setup, then switches the selection flags' game objects off and on afterward.
 * Awake loads the saved disabled set and installs Harmony patches. The setup coroutines then call
 * FilterSelection, which records the scene, keeps a fallback if everything is disabled and marks
 * the add-on ready. From then on Update rescans about once a second, Refresh hides or restores
 * each flag through Enforce, and a scene change clears that state. The menu edits a Draft copy
 * that is only saved to disk, and Disabled is read once at startup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Gunfiguration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Zennolia.CharacterDisabler
{
    [BepInPlugin(Guid, "Character Disabler", "1.1.5")]
    [BepInDependency("pretzel.etg.gunfig", BepInDependency.DependencyFlags.HardDependency)]
    public sealed partial class CharacterDisabler : BaseUnityPlugin
    {
        public const string Guid = "zennolia.etg.characterdisabler";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; the static Harmony callbacks reach the add-on's
        /// state only through it.
        /// </summary>
        public static CharacterDisabler Instance;
        private Harmony harmony;
        /// <summary>
        /// Selection flags found in loaded scenes by Discover; each Refresh runs Enforce over this
        /// list.
        /// </summary>
        private readonly List<FoyerCharacterSelectFlag> flags = new List<FoyerCharacterSelectFlag>();
        /// <summary>
        /// Flags this add-on deactivated itself. Enforce reactivates only members of this set, so a
        /// flag that was already inactive is never switched on here.
        /// </summary>
        private readonly HashSet<FoyerCharacterSelectFlag> hidden = new HashSet<FoyerCharacterSelectFlag>();
        /// <summary>
        /// Realtime timestamp before which Update skips rescanning.
        /// </summary>
        private float nextScan;
        /// <summary>
        /// Hash code of the active scene when setup ran, -1 until then; Update compares against it
        /// to notice a scene change.
        /// </summary>
        private int sceneHandle = -1;
        /// <summary>
        /// Prefab path kept selectable when every available solo character is disabled; null
        /// otherwise.
        /// </summary>
        private string fallback;
        /// <summary>
        /// True between a setup pass and the next scene change; it gates rescans, Reapply and the
        /// on-screen menu button.
        /// </summary>
        private bool ready;
        /// <summary>
        /// Display names for base-game prefab paths, matched ignoring case; any path missing here
        /// is listed as modded.
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "PlayerRogue", "The Pilot" }, { "PlayerConvict", "The Convict" }, { "PlayerMarine", "The Marine" },
            { "PlayerGuide", "The Hunter" }, { "PlayerRobot", "The Robot" }, { "PlayerBullet", "The Bullet" },
            { "PlayerEevee", "The Paradox" }, { "PlayerGunslinger", "The Gunslinger" }, { "PlayerCoopCultist", "The Cultist" }
        };

        /// <summary>
        /// Read from disk once in Awake and never changed afterward, which is why saved changes
        /// take effect only on the next launch.
        /// </summary>
        public HashSet<string> Disabled { get; private set; }
        /// <summary>
        /// Deduplicated, sorted rows rebuilt by each Refresh and shown in the menu.
        /// </summary>
        public List<CharacterRow> Roster { get; private set; }
        public string DataDirectory { get; private set; }
        public int SetupPasses { get; private set; }

        private void Awake()
        {
            Instance = this;
            DataDirectory = Path.Combine(Paths.ConfigPath, "zennolia.CharacterDisabler");
            Disabled = Settings.ReadDisabled(DataDirectory);
            Roster = new List<CharacterRow>();
            harmony = new Harmony(Guid);

            int setupPatches = 0;
            // Patches MoveNext of every nested Foyer type whose name contains <Start> or
            // <HandleCharacterSelect>, with AfterSetup as the transpiler. Exactly two such patches
            // must succeed, otherwise loading stops with an exception instead of running with only
            // part of the setup filtered.
            foreach (Type helper in typeof(Foyer).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!helper.Name.Contains("<Start>") && !helper.Name.Contains("<HandleCharacterSelect>")) continue;
                MethodInfo step = AccessTools.Method(helper, "MoveNext");
                if (step == null) continue;
                harmony.Patch(step, transpiler: new HarmonyMethod(typeof(CharacterDisabler), "AfterSetup"));
                setupPatches++;
            }
            if (setupPatches != 2)
                throw new InvalidOperationException("Expected both Breach setup coroutines; found " + setupPatches);

            // After the game handles a character pick or a co-op change, Enforce runs again on
            // that same flag.
            harmony.Patch(AccessTools.Method(typeof(FoyerCharacterSelectFlag), "OnSelectedCharacterCallback"), postfix: new HarmonyMethod(typeof(CharacterDisabler), "Reapply"));
            harmony.Patch(AccessTools.Method(typeof(FoyerCharacterSelectFlag), "OnCoopChangedCallback"), postfix: new HarmonyMethod(typeof(CharacterDisabler), "Reapply"));
            // A Harmony prefix returning false skips the original method, so while the menu is
            // open dfInputManager.Update does not run and the game's own UI gets no input.
            harmony.Patch(AccessTools.Method(typeof(dfInputManager), "Update"), prefix: new HarmonyMethod(typeof(CharacterDisabler), "AllowUnderlyingUI"));

            Gunfig config = Gunfig.Get("Character Disabler");
            config.AddButton("open", "Open Character Disabler [F6]", (key, value) => OpenMenu());
            Logger.LogInfo("Character Disabler 1.1.5 by zennolia. F6 opens the menu. Changes apply next launch.");
        }

        /// <summary>
        /// Takes the place of Foyer.SetUpCharacterCallbacks inside the setup coroutines, so the
        /// list returned here is what the coroutine continues with. Only solo flags that are
        /// unlocked, selectable and not disabled are kept. Example: if PlayerRogue and
        /// PlayerConvict are the only available flags and both are disabled, the filtered list is
        /// empty. PlayerRogue, the first available flag, is then kept and stored as fallback so
        /// Suppressed will not hide it. With no available flags the result is empty and no fallback
        /// is set.
        /// </summary>
        public static List<FoyerCharacterSelectFlag> FilterSelection(List<FoyerCharacterSelectFlag> source)
        {
            CharacterDisabler mod = Instance;
            // Tracked flags, the hidden set and the fallback belong to any earlier pass, so they
            // are reset here.
            mod.sceneHandle = SceneManager.GetActiveScene().GetHashCode();
            mod.flags.Clear();
            mod.hidden.Clear();
            mod.fallback = null;

            var available = source.Where(f => f && !f.IsCoopCharacter && mod.Available(f)).ToList();
            var selectable = available.Where(f => !mod.Disabled.Contains(f.CharacterPrefabPath)).ToList();
            if (selectable.Count == 0 && available.Count > 0)
            {
                mod.fallback = available[0].CharacterPrefabPath;
                selectable.Add(available[0]);
                mod.Logger.LogWarning("All available solo characters were disabled. Keeping " + mod.fallback + " available to prevent an empty selector.");
            }
            // Setting ready before Refresh lets later Update ticks and Reapply start enforcing.
            mod.ready = true;
            mod.SetupPasses++;
            mod.Refresh();
            mod.Logger.LogInfo("Breach ready: " + mod.Roster.Count + " unlocked characters; " + selectable.Count + " initial choices.");
            return selectable;
        }

        /// <summary>
        /// A flag without prerequisites counts as unlocked; if the check throws, the flag is
        /// treated as locked and a warning is logged.
        /// </summary>
        private bool Unlocked(FoyerCharacterSelectFlag flag)
        {
            try { return flag.prerequisites == null || flag.PrerequisitesFulfilled(); }
            catch (Exception ex) { Logger.LogWarning("Cannot check " + flag.CharacterPrefabPath + ": " + ex.Message); return false; }
        }

        /// <summary>
        /// Requires Unlocked and CanBeSelected; an exception from CanBeSelected counts as not
        /// available.
        /// </summary>
        private bool Available(FoyerCharacterSelectFlag flag)
        {
            if (!Unlocked(flag)) return false;
            try { return flag.CanBeSelected(); } catch { return false; }
        }

        /// <summary>
        /// Hidden when not available, or when disabled and not the fallback; the fallback
        /// comparison ignores case.
        /// </summary>
        private bool Suppressed(FoyerCharacterSelectFlag flag)
        {
            return !Available(flag) || (Disabled.Contains(flag.CharacterPrefabPath) && !string.Equals(fallback, flag.CharacterPrefabPath, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Drops destroyed flags from both collections, then adds new flags that have a non-empty
        /// prefab path. Resources.FindObjectsOfTypeAll also returns inactive objects and assets,
        /// which is why only flags in a valid, loaded scene are taken.
        /// </summary>
        private void Discover()
        {
            flags.RemoveAll(f => !f);
            hidden.RemoveWhere(f => !f);
            foreach (FoyerCharacterSelectFlag found in Resources.FindObjectsOfTypeAll<FoyerCharacterSelectFlag>())
            {
                if (!found || !found.gameObject.scene.IsValid() || !found.gameObject.scene.isLoaded || string.IsNullOrEmpty(found.CharacterPrefabPath) || flags.Contains(found)) continue;
                flags.Add(found);
            }
        }

        /// <summary>
        /// Runs at setup and about once a second. It rediscovers flags, enforces each one, then
        /// rebuilds Roster from unlocked flags. There is one row per prefab path ignoring case,
        /// base game before modded, then sorted by name.
        /// </summary>
        public void Refresh()
        {
            Discover();
            foreach (FoyerCharacterSelectFlag flag in flags) Enforce(flag);
            Roster = flags.Where(Unlocked).GroupBy(f => f.CharacterPrefabPath, StringComparer.OrdinalIgnoreCase).Select(g => Row(g.First())).OrderBy(r => r.Kind).ThenBy(r => r.Name).ToList();
            string current = string.Join("\n", Roster.Select(Settings.Encode).ToArray());
            // The file is rewritten only when the encoded roster differs from the last successful
            // write; rosterText changes only after a write succeeds, so a failed write is retried
            // on the next scan.
            if (current == rosterText) return;
            try {
                Settings.WriteAtomic(Path.Combine(DataDirectory, "roster.tsv"), Roster.Select(Settings.Encode));
                rosterText = current;
            }
            catch (Exception ex) { Logger.LogWarning("Could not update character list: " + ex.Message); }
        }

        /// <summary>
        /// Hides a suppressed flag that is still active and records it in hidden. A flag that is no
        /// longer suppressed is shown again only if this add-on hid it and it is not the character
        /// currently being played.
        /// </summary>
        public void Enforce(FoyerCharacterSelectFlag flag)
        {
            if (!flag) return;
            if (Suppressed(flag))
            {
                // An already inactive flag is not added to hidden, so it is never reactivated
                // here.
                if (!flag.gameObject.activeSelf) return;
                hidden.Add(flag);
                if (flag.sprite) SpriteOutlineManager.ToggleOutlineRenderers(flag.sprite, false);
                flag.ClearOverheadElement();
                if (flag.talkDoer) flag.talkDoer.IsInteractable = false;
                flag.gameObject.SetActive(false);
                return;
            }
            // Remove both tests membership and forgets the flag, so a flag matching the current
            // player leaves hidden while staying inactive.
            if (!hidden.Remove(flag) || IsCurrent(flag)) return;
            flag.gameObject.SetActive(true);
            if (flag.specRigidbody) flag.specRigidbody.enabled = true;
            if (flag.talkDoer) flag.talkDoer.IsInteractable = true;
        }

        /// <summary>
        /// Uses the secondary player for co-op flags and the primary player otherwise. A match
        /// means the prefab path appears anywhere in the player's object name, ignoring case, so a
        /// player named PlayerRogue(Clone) matches the PlayerRogue flag.
        /// </summary>
        private static bool IsCurrent(FoyerCharacterSelectFlag f)
        {
            if (!GameManager.HasInstance) return false;
            PlayerController player = f.IsCoopCharacter ? GameManager.Instance.SecondaryPlayer : GameManager.Instance.PrimaryPlayer;
            return player && player.name.IndexOf(f.CharacterPrefabPath, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Harmony passes the patched flag as __instance; nothing is enforced until a setup pass
        /// has set ready.
        /// </summary>
        private static void Reapply(FoyerCharacterSelectFlag __instance)
        {
            if (Instance && Instance.ready) Instance.Enforce(__instance);
        }

        /// <summary>
        /// Base-game paths take their name from Names. Other flags start with the prefab path, then
        /// use the name field of a CustomCharacterFoyerController's data object, read by
        /// reflection. A NameLabel under the overhead element takes priority over both.
        /// </summary>
        private CharacterRow Row(FoyerCharacterSelectFlag flag)
        {
            string name;
            bool vanilla = Names.TryGetValue(flag.CharacterPrefabPath, out name);
            if (!vanilla)
            {
                name = flag.CharacterPrefabPath;
                foreach (Component component in flag.GetComponents<Component>())
                {
                    if (!component || component.GetType().Name != "CustomCharacterFoyerController") continue;
                    FieldInfo dataField = AccessTools.Field(component.GetType(), "data");
                    object data = dataField == null ? null : dataField.GetValue(component);
                    if (data == null) continue;
                    FieldInfo nameField = AccessTools.Field(data.GetType(), "name");
                    string custom = nameField == null ? null : nameField.GetValue(data) as string;
                    if (!string.IsNullOrEmpty(custom)) name = custom;
                }

                // Label text starting with # is looked up as a localization key. The text is used
                // only if it no longer starts with # and is under 65 characters, and the first
                // such label wins.
                if (flag.OverheadElement)
                {
                    foreach (dfLabel label in flag.OverheadElement.GetComponentsInChildren<dfLabel>(true))
                    {
                        if (label.name != "NameLabel" || string.IsNullOrEmpty(label.Text)) continue;
                        string text = label.Text;
                        if (text.StartsWith("#")) text = label.ForceGetLocalizedValue(text);
                        if (!string.IsNullOrEmpty(text) && !text.StartsWith("#") && text.Length < 65) { name = text; break; }
                    }
                }
            }
            // Line breaks become spaces so the name fits on one menu line.
            return new CharacterRow { Id = flag.CharacterPrefabPath, Name = name.Replace("\n", " ").Trim(), Kind = vanilla ? "Base game" : "Modded", Selectable = Available(flag), Coop = flag.IsCoopCharacter };
        }

        /// <summary>
        /// MenuInput runs every frame, even before setup. After setup, a change of active scene
        /// drops all tracked flags and clears ready until the next setup pass. Otherwise Refresh
        /// runs at most once per real-time second, a clock that keeps counting while the game is
        /// paused.
        /// </summary>
        private void Update()
        {
            MenuInput();
            if (!ready) return;
            if (SceneManager.GetActiveScene().GetHashCode() != sceneHandle) { ready = false; flags.Clear(); hidden.Clear(); return; }
            if (Time.realtimeSinceStartup < nextScan) return;
            nextScan = Time.realtimeSinceStartup + 1f;
            Refresh();
        }

        /// <summary>
        /// Closing the menu first restores pause, cursor and the prevent-unpausing field before
        /// icons are freed and all patches removed.
        /// </summary>
        private void OnDestroy()
        {
            CloseMenu();
            DisposeIcons();
            if (harmony != null) harmony.UnpatchAll(harmony.Id);
            if (Instance == this) Instance = null;
        }

        private static readonly FieldInfo PreventPause = AccessTools.Field(typeof(GameManager), "m_preventUnpausing");
        public bool MenuOpen { get; private set; }
        /// <summary>
        /// Working copy of disabled prefab paths edited by the menu; only ApplyDraft writes it to
        /// disk.
        /// </summary>
        public HashSet<string> Draft { get; private set; }
        public string MenuStatus { get; private set; }
        /// <summary>
        /// Captured by OpenMenu and restored by CloseMenu; ownedPause records whether the menu
        /// itself paused the game.
        /// </summary>
        private bool ownedPause, oldPreventPause, oldCursor;
        private CursorLockMode oldLock;
        /// <summary>
        /// Hash code of the scene the menu opened in; MenuInput closes the menu when it changes.
        /// </summary>
        private int menuScene;
        private Vector2 scroll;
        private readonly Color ink = new Color(0.94f, 0.92f, 0.86f);
        private readonly Color muted = new Color(0.65f, 0.65f, 0.62f);
        private readonly Color green = new Color(0.35f, 1f, 0.18f);
        private readonly Color red = new Color(1f, 0.30f, 0.30f);
        private GUIStyle heading, label, small, button, toggle;
        private Texture2D onIcon, offIcon, modIcon;
        /// <summary>
        /// Last roster text written to roster.tsv, compared by Refresh.
        /// </summary>
        private string rosterText = "";

        /// <summary>
        /// Reads an embedded image into a point-filtered, clamped texture. The 2x2 size is replaced
        /// by LoadImage, and a missing resource or an undecodable image throws. A texture that
        /// fails to load is destroyed first.
        /// </summary>
        private static Texture2D LoadIcon(string name)
        {
            using (Stream stream = typeof(CharacterDisabler).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null) throw new InvalidOperationException("Missing icon: " + name);
                byte[] data = new BinaryReader(stream).ReadBytes((int)stream.Length);
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!texture.LoadImage(data)) { UnityEngine.Object.Destroy(texture); throw new InvalidOperationException("Invalid icon: " + name); }
                texture.filterMode = FilterMode.Point;
                texture.wrapMode = TextureWrapMode.Clamp;
                return texture;
            }
        }

        private static bool AllowUnderlyingUI()
        {
            return !Instance || !Instance.MenuOpen;
        }

        /// <summary>
        /// Does nothing if the menu is already open, there is no GameManager or game UI root, or a
        /// level is loading. The draft is reread from the saved file rather than copied from
        /// Disabled, so unapplied edits from an earlier opening are dropped.
        /// </summary>
        public void OpenMenu()
        {
            if (MenuOpen || !GameManager.HasInstance || GameManager.Instance.IsLoadingLevel || !GameUIRoot.Instance) return;
            Draft = Settings.ReadDisabled(DataDirectory);
            MenuStatus = "";
            scroll = Vector2.zero;
            menuScene = SceneManager.GetActiveScene().GetHashCode();
            oldPreventPause = (bool)PreventPause.GetValue(GameManager.Instance);
            // If the game is unpaused, the menu pauses it and unpauses on close. If it is already
            // paused, m_preventUnpausing is set to true instead and the old value is restored on
            // close.
            ownedPause = !GameManager.Instance.IsPaused;
            if (ownedPause) GameManager.Instance.PauseRaw(true);
            else PreventPause.SetValue(GameManager.Instance, true);
            oldCursor = Cursor.visible;
            oldLock = Cursor.lockState;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            MenuOpen = true;
            // Stray buffered confirmations must not choose a character or another action.
            BraveInput.FlushAll();
        }

        /// <summary>
        /// Reverses OpenMenu. It restores the prevent-unpausing field, and it unpauses and clears
        /// the time multiplier only if the menu did the pausing. It then restores the cursor and
        /// flushes input so the closing key or click does not reach the game.
        /// </summary>
        public void CloseMenu()
        {
            if (!MenuOpen) return;
            MenuOpen = false;
            if (GameManager.HasInstance)
            {
                PreventPause.SetValue(GameManager.Instance, oldPreventPause);
                if (ownedPause)
                {
                    GameManager.Instance.Unpause();
                    BraveTime.ClearMultiplier(GameManager.Instance.gameObject);
                }
            }
            Cursor.visible = oldCursor;
            Cursor.lockState = oldLock;
            BraveInput.FlushAll();
        }

        /// <summary>
        /// Rejects a draft that turns off every selectable solo row. Example: solo rows PlayerRogue
        /// and PlayerConvict, both in Draft, fail with a status message. A roster without solo rows
        /// saves anyway, and Draft ids missing from the roster are not counted. Returns true only
        /// after a successful save, and Disabled stays unchanged.
        /// </summary>
        public bool ApplyDraft()
        {
            if (Draft == null) return false;
            var solo = Roster.Where(r => r.Selectable && !r.Coop).ToList();
            if (solo.Count > 0 && solo.All(r => Draft.Contains(r.Id)))
            {
                MenuStatus = "Leave at least one solo character on.";
                return false;
            }
            try {
                Settings.SaveDisabled(DataDirectory, Draft);
                MenuStatus = "Changes saved.";
                return true;
            } catch (Exception ex) {
                MenuStatus = "Couldn't save your changes. Try again.";
                Logger.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Only clears the draft; nothing is saved until Apply Changes.
        /// </summary>
        public void ResetDraft()
        {
            Draft.Clear();
            MenuStatus = "Everyone is on. Apply Changes to save.";
        }

        /// <summary>
        /// A failed Remove means the id was absent, so it is added, flipping the row between on and
        /// off.
        /// </summary>
        private void ToggleRow(CharacterRow row)
        {
            if (!Draft.Remove(row.Id)) Draft.Add(row.Id);
            MenuStatus = "You have unsaved changes.";
        }

        /// <summary>
        /// F6 toggles the menu and ends input handling for that frame; while the menu is open, a
        /// scene change or Escape closes it.
        /// </summary>
        private void MenuInput()
        {
            if (Input.GetKeyDown(KeyCode.F6)) { if (MenuOpen) CloseMenu(); else OpenMenu(); return; }
            if (!MenuOpen) return;
            if (SceneManager.GetActiveScene().GetHashCode() != menuScene) { CloseMenu(); return; }
            if (Input.GetKeyDown(KeyCode.Escape)) CloseMenu();
        }

        /// <summary>
        /// Built on the first OnGUI call, because GUI.skin is usable only inside OnGUI; a non-null
        /// heading means styles and icons already exist.
        /// </summary>
        private void Styles()
        {
            if (heading != null) return;
            onIcon = LoadIcon("CharacterDisabler.on.png"); offIcon = LoadIcon("CharacterDisabler.off.png"); modIcon = LoadIcon("CharacterDisabler.icon.png");
            heading = new GUIStyle(GUI.skin.label) { fontSize = 27, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            label = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip };
            small = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true, alignment = TextAnchor.MiddleLeft };
            button = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            toggle = new GUIStyle(button) { fontSize = 17 };
            heading.normal.textColor = label.normal.textColor = button.normal.textColor = ink;
            small.normal.textColor = muted;
        }

        private void DisposeIcons()
        {
            if (onIcon) UnityEngine.Object.Destroy(onIcon);
            if (offIcon) UnityEngine.Object.Destroy(offIcon);
            if (modIcon) UnityEngine.Object.Destroy(modIcon);
        }

        /// <summary>
        /// Tints Unity's white texture and restores GUI.color so later drawing is unaffected.
        /// </summary>
        private static void Fill(Rect rect, Color color)
        {
            Color old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = old;
        }

        /// <summary>
        /// Draws a one-pixel border and a fill that lightens on hover; the label-style GUI.Button
        /// draws only the text over them and reports the click.
        /// </summary>
        private bool DrawButton(Rect rect, string text, bool primary)
        {
            bool hover = rect.Contains(Event.current.mousePosition);
            Fill(rect, primary ? new Color(0.55f,0.48f,0.30f) : new Color(0.32f,0.32f,0.30f));
            Fill(new Rect(rect.x+1, rect.y+1, rect.width-2, rect.height-2), primary ? new Color(hover?0.36f:0.29f, 0.26f, 0.18f) : new Color(hover?0.25f:0.19f, 0.19f, 0.18f));
            return GUI.Button(rect, text, button);
        }

        /// <summary>
        /// An invisible button over the whole rectangle catches the click, with the icon and ON/OFF
        /// label drawn over it.
        /// </summary>
        private bool DrawToggle(Rect rect, bool enabled)
        {
            bool hover = rect.Contains(Event.current.mousePosition);
            Fill(rect, enabled ? new Color(0.24f,0.40f,0.18f) : new Color(0.46f,0.22f,0.22f));
            Fill(new Rect(rect.x+1, rect.y+1, rect.width-2, rect.height-2), new Color(hover?0.22f:0.14f, 0.15f, 0.13f));
            bool result = GUI.Button(rect, GUIContent.none, GUIStyle.none);
            GUI.DrawTexture(new Rect(rect.x + 7, rect.y + 3, 44, 38), enabled ? onIcon : offIcon, ScaleMode.ScaleToFit, true);
            toggle.normal.textColor = enabled ? green : red;
            GUI.Label(new Rect(rect.x+55, rect.y, rect.width-60, rect.height), enabled ? "ON" : "OFF", toggle);
            return result;
        }

        /// <summary>
        /// With the menu closed, a corner button is shown only after setup and while the game is
        /// unpaused.
        /// </summary>
        private void OnGUI()
        {
            if (!GameManager.HasInstance || !GameUIRoot.Instance || GameManager.Instance.IsLoadingLevel) return;
            Styles();
            if (!MenuOpen)
            {
                if (ready && !GameManager.Instance.IsPaused && GUI.Button(new Rect(18, Screen.height - 46, 260, 30), "Character Disabler  [F6]", small)) OpenMenu();
                return;
            }

            // Saved here and restored at the end so other IMGUI drawing is unaffected.
            int oldDepth = GUI.depth;
            Matrix4x4 oldMatrix = GUI.matrix;
            Color oldColor = GUI.color;
            GUI.depth = -10000;
            GUI.color = Color.white;
            // The 550x700 panel is scaled to fit with a margin, capped at 1.35, then centered.
            // Example: 1920x1080 gives min(1.35, 3.15, 1.44) = 1.35, so the panel is 742.5x945 and
            // sits at x 589, y 68.
            float scale = Mathf.Min(1.35f, Mathf.Min(Screen.width / 610f, Screen.height / 750f));
            GUI.matrix = Matrix4x4.TRS(new Vector3(Mathf.Round((Screen.width - 550f * scale) * 0.5f),Mathf.Round((Screen.height - 700f * scale) * 0.5f),0), Quaternion.identity, new Vector3(scale,scale,1));
            // Given in panel coordinates, starting one screen to the left and above and spanning
            // three screens, so the backdrop covers the whole screen whatever the offset.
            Fill(new Rect(-Screen.width/scale,-Screen.height/scale,(Screen.width*3)/scale,(Screen.height*3)/scale), new Color(0.02f,0.02f,0.02f,0.88f));
            Fill(new Rect(-2,-2,554,704), new Color(0.39f,0.38f,0.34f));
            Fill(new Rect(0,0,550,700), new Color(0.12f,0.12f,0.115f));
            GUI.DrawTexture(new Rect(26,22,56,56), modIcon, ScaleMode.ScaleToFit, true);
            GUI.Label(new Rect(96,23,402,44), "Character Disabler", heading);
            if (DrawButton(new Rect(506,8,34,28), "X", false)) CloseMenu();

            // Only selectable rows are listed, each 60 units tall, and the scroll content is at
            // least 472 tall. Example: 10 rows need 608, so the list scrolls.
            var selectable = Roster.Where(r => r.Selectable).ToList();
            Fill(new Rect(26,102,498,474), new Color(0.075f,0.075f,0.07f));
            scroll = GUI.BeginScrollView(new Rect(26,102,498,474), scroll, new Rect(0,0,473,Mathf.Max(472, selectable.Count * 60 + 8)));
            for (int i = 0; i < selectable.Count; i++)
            {
                CharacterRow row = selectable[i];
                float y = i * 60 + 5;
                if (i % 2 == 0) Fill(new Rect(3,y,468,58), new Color(0.105f,0.105f,0.098f));
                GUI.Label(new Rect(14,y+4,321,27), row.Name, label);
                GUI.Label(new Rect(15,y+30,320,20), row.Kind + (row.Coop ? " (Co-op)" : ""), small);
                // Shown ON when the id is not in Draft; a click flips it.
                if (DrawToggle(new Rect(346,y+7,116,44), !Draft.Contains(row.Id))) ToggleRow(row);
            }
            if (selectable.Count == 0) GUI.Label(new Rect(14,20,445,75), "Your characters will appear here once you visit the Breach.", small);
            GUI.EndScrollView();
            GUI.Label(new Rect(26,584,498,35), MenuStatus, small);
            if (DrawButton(new Rect(26,629,180,41), "Reset Defaults", false)) ResetDraft();
            if (DrawButton(new Rect(222,629,302,41), "Apply Changes", true)) ApplyDraft();
            GUI.Label(new Rect(26,674,498,23), "Restart the game after applying changes." , small);
            GUI.matrix = oldMatrix; GUI.color = oldColor; GUI.depth = oldDepth;
        }
    }
}
