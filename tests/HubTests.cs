/*
 * Tests the add-on with xUnit against the stub game and engine. Each test instance builds the
 * game's lasting objects and points the config folder at a fresh temporary folder. Load then
 * writes a disabled list if given one and adds the add-on, Hub loads a hub whose flags a test
 * adjusts, and Setup runs Foyer's Start, which is where the choices get filtered. Frames, key
 * presses and clicks go through EngineHost, and the assertions read the flags, the pause state,
 * the drawn GUI, the captured console and the saved files. Engine, game and Harmony state is
 * static, so Dispose destroys every object and restores the console.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Gunfiguration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Zennolia.CharacterDisabler;
using Object = UnityEngine.Object;

// Harmony and the game's singletons are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A custom character's component, which the add-on finds by its type name.</summary>
public class CustomCharacterFoyerController : MonoBehaviour
{
    public Info data = new Info();
    public class Info { public string name; }
}

/// <summary>Plays the loader and the game around the add-on: lasting game objects, the add-on
/// added as the loader adds it, the hub entered through Foyer's coroutines, and frames.</summary>
public abstract class HubTest : IDisposable
{
    protected readonly string Config = Path.Combine(Path.GetTempPath(), "disabler-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The log source writes to standard output, so the constructor points Console here and tests
    /// search the text for the level and source prefix.
    /// </summary>
    protected readonly StringWriter Log = new StringWriter();
    private readonly TextWriter console = Console.Out;
    protected readonly GameManager Manager;
    protected CharacterDisabler Mod;
    protected Foyer Foyer;

    protected HubTest()
    {
        Paths.ConfigPath = Config;
        Console.SetOut(Log);
        Manager = Lasting<GameManager>();
        // Rogue is the played character unless a test replaces it, and the game's flag callbacks
        // hide the flag of whichever character is being played.
        Manager.PrimaryPlayer = PlayerController.Create("PlayerRogue");
        Lasting<GameUIRoot>();
    }

    public void Dispose()
    {
        // Destroying the add-on's object runs its OnDestroy, which
        // UnloadClosesTheMenuAndRemovesThePatches expects to unpause the game and remove the
        // patches.
        if (Mod) Object.Destroy(Mod.gameObject);
        // Kept objects survive scene loads, so they are destroyed one by one here; a child already
        // destroyed with its parent returns early from Destroy.
        foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>()) Object.Destroy(go);
        Console.SetOut(console);
        if (Directory.Exists(Config)) Directory.Delete(Config, true);
    }

    protected string Data { get { return Path.Combine(Config, "zennolia.CharacterDisabler"); } }
    /// <summary>
    /// A new DungeonPrerequisite has Met false, so a flag given this array fails
    /// PrerequisitesFulfilled and counts as locked.
    /// </summary>
    protected static DungeonPrerequisite[] Unmet { get { return new[] { new DungeonPrerequisite() }; } }

    protected static T Lasting<T>() where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        Object.DontDestroyOnLoad(go);
        return go.AddComponent<T>();
    }

    /// <summary>Saves these characters as disabled, then loads the add-on.</summary>
    protected void Load(params string[] disabled)
    {
        if (disabled.Length > 0) Settings.SaveDisabled(Data, disabled);
        Mod = Lasting<CharacterDisabler>();
    }

    /// <summary>
    /// Loading a hub destroys the earlier hub's flags, and the new flags stay unfiltered until
    /// Setup, so tests change them in between.
    /// </summary>
    protected void Hub(params string[] paths) { Foyer = Foyer.LoadHub(paths); }

    /// <summary>Runs Foyer's Start coroutine and returns the choices it kept.</summary>
    protected string[] Setup()
    {
        // Start is a coroutine, and the stub's Call runs it to its end before SendMessage returns,
        // so Choices is already current.
        Foyer.gameObject.SendMessage("Start");
        return Choices;
    }

    protected string[] Choices { get { return Foyer.CurrentChoices.Select(f => f.CharacterPrefabPath).ToArray(); } }
    /// <summary>
    /// Foyer refuses the pick unless the flag is among CurrentChoices.
    /// </summary>
    protected void Pick(string path) { Foyer.gameObject.SendMessage("HandleCharacterSelect", Flag(path)); }
    /// <summary>
    /// FindObjectsOfTypeAll also returns inactive objects, so hidden flags are found too.
    /// </summary>
    protected static FoyerCharacterSelectFlag Flag(string path) { return Resources.FindObjectsOfTypeAll<FoyerCharacterSelectFlag>().First(f => f.CharacterPrefabPath == path); }
    protected static void Frame(KeyCode key = KeyCode.None) { EngineHost.Frame(key); }

    /// <summary>Clicks the middle of what the last frame drew, counted after the given text.</summary>
    protected static void Click(string text, int after = 0)
    {
        // FindIndex gives -1 when the text was not drawn, so with after set to 0 the index is -1
        // and this throws. For example, Click("The Convict", 2) with that label at index 4 clicks
        // the entry at index 6.
        Rect r = EngineHost.Drawn[EngineHost.Drawn.FindIndex(d => d.Key == text) + after].Value;
        // Label records screen coordinates and mousePosition undoes the matrix and scroll offsets,
        // so the button tests this point in its own coordinates.
        EngineHost.Frame(click: new Vector2(r.x + r.width / 2, r.y + r.height / 2));
    }

    /// <summary>
    /// Only patches owned by the add-on's Guid are counted. The tests expect 5 after Load and 0
    /// after unload.
    /// </summary>
    protected static int Patches { get { return Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(CharacterDisabler.Guid)); } }
    /// <summary>
    /// For example, PlayerRogue|The Pilot|Base game|True|False gives the id, name, kind, selectable
    /// and co-op fields.
    /// </summary>
    internal static string Line(CharacterRow r) { return string.Join("|", r.Id, r.Name, r.Kind, r.Selectable, r.Coop); }
}

public sealed class JobTests : HubTest
{
    [Fact]
    public void LoadReadsDisabledInstallsPatchesAndAddsTheGunfigButton()
    {
        // The id is saved in lower case and is expected back in Disabled as PlayerConvict.
        Load("playerconvict");
        Assert.Contains("PlayerConvict", Mod.Disabled);
        Assert.Equal(5, Patches);
        Gunfig.Get("Character Disabler").Press("open");
        Assert.True(Mod.MenuOpen);
    }

    [Fact]
    public void SetupLeavesOutDisabledLockedUnavailableAndCoopCharacters()
    {
        Load("PlayerConvict");
        Hub("PlayerRogue", "PlayerConvict", "PlayerMarine", "PlayerGuide", "PlayerCoopCultist", "PlayerRobot");
        Flag("PlayerMarine").prerequisites = Unmet;
        Flag("PlayerGuide").Unavailable = true;
        Flag("PlayerCoopCultist").IsCoopCharacter = true;
        // Foyer's own filter drops only Marine and Guide. The add-on is expected to leave out
        // Convict and the co-op Cultist.
        Assert.Equal(new[] { "PlayerRogue", "PlayerRobot" }, Setup());
        Pick("PlayerRobot");
        Assert.Equal(new[] { "PlayerRogue", "PlayerRobot" }, Choices);
    }

    [Fact]
    public void DisabledFlagIsSwitchedOffAndStaysOffAfterTheGamesCallbacks()
    {
        Load("PlayerConvict");
        Hub("PlayerRogue", "PlayerConvict");
        Setup();
        FoyerCharacterSelectFlag convict = Flag("PlayerConvict");
        // The three cases are no call, a pick that sends OnSelectedCharacterCallback to every
        // flag, and the co-op callback. The game's callbacks show every flag that is not being
        // played, so each check expects Convict to be turned back off.
        foreach (Action callback in new Action[] { () => { }, () => Pick("PlayerRogue"), convict.OnCoopChangedCallback })
        {
            callback();
            Assert.False(convict.gameObject.activeSelf || convict.sprite.OutlineVisible || convict.talkDoer.IsInteractable);
        }
    }

    [Fact]
    public void RosterListsUnlockedCharactersBaseGameFirst()
    {
        Load();
        Hub("ModB", "PlayerRogue", "ModA", "PlayerMarine", "PlayerCoopCultist");
        Flag("PlayerMarine").prerequisites = Unmet;
        Flag("ModA").Unavailable = true;
        Flag("PlayerCoopCultist").IsCoopCharacter = true;
        Setup();
        // Marine is locked and absent. ModA is unavailable but listed with selectable False, and
        // base-game rows come before modded ones.
        Assert.Equal(
            new[] { "PlayerCoopCultist|The Cultist|Base game|True|True", "PlayerRogue|The Pilot|Base game|True|False", "ModA|ModA|Modded|False|False", "ModB|ModB|Modded|True|False" },
            Settings.ReadRoster(Data).Select(Line));
    }

    [Fact]
    public void MenuPausesAndBlocksTheGameUIUntilEscapeXF6OrASceneChange()
    {
        var input = Lasting<dfInputManager>();
        Load();
        Hub("PlayerRogue");
        Setup();
        // The four ways to close are Escape, the X button, F6 again, and a scene change followed
        // by a frame.
        foreach (Action close in new Action[] { () => Frame(KeyCode.Escape), () => Click("X"), () => Frame(KeyCode.F6), () => { SceneManager.LoadScene("Elsewhere"); Frame(); } })
        {
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
            Frame(KeyCode.F6);
            int handled = input.HandledFrames;
            Frame();
            Assert.True(Mod.MenuOpen && Manager.IsPaused && Cursor.visible);
            Assert.Equal(0f, BraveTime.Multipliers[Manager.gameObject]);
            // While the menu is open, dfInputManager's Update is expected not to run.
            Assert.Equal(handled, input.HandledFrames);
            close();
            // After closing, the time multiplier entry is expected to be removed rather than
            // reset.
            Assert.False(Mod.MenuOpen || Manager.IsPaused || Cursor.visible || BraveTime.Multipliers.ContainsKey(Manager.gameObject));
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Frame();
            Assert.Equal(handled + 1, input.HandledFrames);
        }
    }

    [Fact]
    public void ToggleAndApplySaveTheDraftWhileDisabledWaitsForTheNextLoad()
    {
        Load();
        Hub("PlayerRogue", "PlayerConvict");
        Setup();
        Frame(KeyCode.F6);
        Click("The Convict", 2);
        Click("Apply Changes");
        string file = Path.Combine(Data, "disabled.txt");
        Assert.Equal(new[] { "PlayerConvict" }, File.ReadAllLines(file));
        // Applying writes the file but leaves Disabled as loaded until the next Load.
        Assert.Empty(Mod.Disabled);
        Click("Reset Defaults");
        Assert.Empty(Mod.Draft);
        Assert.Equal(new[] { "PlayerConvict" }, File.ReadAllLines(file));
    }

    [Fact]
    public void UnloadClosesTheMenuAndRemovesThePatches()
    {
        Load();
        Hub("PlayerRogue");
        Setup();
        Frame(KeyCode.F6);
        Object.Destroy(Mod.gameObject);
        Assert.False(Manager.IsPaused);
        Assert.Equal(0, Patches);
    }
}

public sealed class RuleTests : HubTest
{
    [Fact]
    public void FallbackKeepsTheFirstAvailableSoloCharacterOnlyWhenThereIsOne()
    {
        Load("PlayerRogue", "PlayerConvict", "PlayerMarine");
        Hub("PlayerMarine", "PlayerRogue", "PlayerConvict", "PlayerCoopCultist");
        Flag("PlayerMarine").prerequisites = Unmet;
        Flag("PlayerCoopCultist").IsCoopCharacter = true;
        // Every solo character is disabled. Marine comes first but is locked and the Cultist is
        // co-op, so Rogue is kept and a warning is logged.
        Assert.Equal(new[] { "PlayerRogue" }, Setup());
        Assert.True(Flag("PlayerRogue").gameObject.activeSelf);
        Assert.False(Flag("PlayerConvict").gameObject.activeSelf);
        Assert.Contains("[Warning:Character Disabler] All available solo characters were disabled. Keeping PlayerRogue", Log.ToString());

        // In this hub the only solo character is unavailable, so nothing is kept and the disabled
        // Rogue stays hidden.
        Hub("PlayerRogue");
        Flag("PlayerRogue").Unavailable = true;
        Assert.Empty(Setup());
        Assert.False(Flag("PlayerRogue").gameObject.activeSelf);
    }

    [Fact]
    public void RescanShowsOnlyWhatItHidAndNotThePlayedCharacter()
    {
        Manager.PrimaryPlayer = PlayerController.Create("PlayerRobot");
        Load();
        string[] paths = { "PlayerMarine", "PlayerGuide", "PlayerRobot" };
        Hub(paths);
        foreach (string path in paths) Flag(path).Unavailable = true;
        // This flag is switched off before Setup, so the add-on did not hide it and must not show
        // it again.
        Flag("PlayerMarine").gameObject.SetActive(false);
        Setup();
        foreach (string path in paths) Flag(path).Unavailable = false;
        // A frame after the flags become available again. Guide was hidden by the add-on and is
        // expected back on, while Robot is the played character.
        Frame();
        Assert.Equal(new[] { false, true, false }, paths.Select(p => Flag(p).gameObject.activeSelf));
    }

    [Fact]
    public void SceneChangeDropsTrackedFlagsUntilTheNextSetup()
    {
        Load("PlayerConvict");
        Hub("PlayerRogue", "PlayerConvict");
        Setup();
        Hub("PlayerRogue", "PlayerConvict");
        Frame();
        Assert.DoesNotContain(EngineHost.Drawn, d => d.Key == "Character Disabler  [F6]");
        // Before the next Setup the add-on is expected not to act, so the game's callback shows
        // the disabled Convict.
        Flag("PlayerConvict").OnCoopChangedCallback();
        Assert.True(Flag("PlayerConvict").gameObject.activeSelf);
        Setup();
        Assert.False(Flag("PlayerConvict").gameObject.activeSelf);
    }

    [Fact]
    public void ModdedNamesComeFromCustomDataThenAShortResolvedNameLabel()
    {
        dfLabel.Strings["#MOD_KEY"] = "Keyed Name";
        Load();
        string[] paths = { "ModData", "ModLabel", "ModKey", "ModLong", "ModMissing" };
        Hub(paths);
        Flag("ModData").gameObject.AddComponent<CustomCharacterFoyerController>().data.name = "Data Name";
        Flag("ModLabel").gameObject.AddComponent<CustomCharacterFoyerController>().data.name = "Data Name";
        // The labels are, per path: empty, two lines, a key in the string table, 65 characters,
        // and a key that ForceGetLocalizedValue returns unchanged.
        string[] labels = { "", "Label\nName", "#MOD_KEY", new string('x', 65), "#MISSING" };
        for (int i = 0; i < paths.Length; i++) Flag(paths[i]).OverheadElement.GetComponentsInChildren<dfLabel>(true)[0].Text = labels[i];
        Setup();
        // Label\nName is expected as Label Name, while the long label and the unresolved key fall
        // back to the ids ModLong and ModMissing.
        Assert.Equal(new[] { "Data Name", "Keyed Name", "Label Name", "ModLong", "ModMissing" }, Mod.Roster.Select(r => r.Name));
    }

    [Fact]
    public void ApplyRefusesToSwitchOffEverySoloCharacterAndReportsAFailedSave()
    {
        Load();
        Hub("PlayerRogue", "PlayerConvict", "PlayerCoopCultist");
        Flag("PlayerCoopCultist").IsCoopCharacter = true;
        Setup();
        Frame(KeyCode.F6);
        Mod.Draft.UnionWith(new[] { "PlayerRogue", "PlayerConvict" });
        Assert.False(Mod.ApplyDraft());
        Assert.Equal("Leave at least one solo character on.", Mod.MenuStatus);

        Mod.Draft.Remove("PlayerConvict");
        // A folder in place of the file makes the save fail. The test expects an error log and no
        // .tmp file left behind.
        Directory.CreateDirectory(Path.Combine(Data, "disabled.txt"));
        Assert.False(Mod.ApplyDraft());
        Assert.Equal("Couldn't save your changes. Try again.", Mod.MenuStatus);
        Assert.Contains("[Error  :Character Disabler]", Log.ToString());
        Assert.Empty(Directory.GetFiles(Data, "*.tmp"));
    }

    [Fact]
    public void MenuOpenedOnAPausedGameKeepsItPaused()
    {
        Load();
        Hub("PlayerRogue");
        Setup();
        Manager.PauseRaw(false);
        Frame(KeyCode.F6);
        // This Unpause is called while the menu is open, yet the game is expected to stay paused
        // after the menu closes until a later Unpause.
        Manager.Unpause();
        Frame(KeyCode.F6);
        Assert.True(Manager.IsPaused);
        Manager.Unpause();
        Assert.False(Manager.IsPaused);
    }
}
