// Stand-in for the game's own assembly (Assembly-CSharp.dll), written from the add-on's calls: the
// hub's Foyer and character flags, GameManager's players and pause, and the UI, input and sprite
// pieces the add-on touches. LoadHub and PlayerController.Create play the game's scene and spawning.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public class GameManager : MonoBehaviour
{
    private static GameManager instance;
    private bool m_preventUnpausing = false;
    public PlayerController PrimaryPlayer, SecondaryPlayer;
    public bool IsLoadingLevel, IsPaused;

    public static bool HasInstance { get { return instance; } }
    public static GameManager Instance { get { return instance; } }
    private void Awake() { instance = this; }

    public void PauseRaw(bool preventPauseMenu)
    {
        IsPaused = true;
        BraveTime.SetTimeScaleMultiplier(0f, gameObject);
    }

    public void Unpause() { if (!m_preventUnpausing) IsPaused = false; }
}

/// <summary>Each object's time-scale multiplier; the game's clock runs at their product.</summary>
public static class BraveTime
{
    public static readonly Dictionary<GameObject, float> Multipliers = new Dictionary<GameObject, float>();
    public static void SetTimeScaleMultiplier(float multiplier, GameObject source) { Multipliers[source] = multiplier; }
    public static void ClearMultiplier(GameObject source) { Multipliers.Remove(source); }
}

public static class BraveInput
{
    /// <summary>How often buffered input was dropped.</summary>
    public static int Flushes;
    public static void FlushAll() { Flushes++; }
}

public class PlayerController : MonoBehaviour
{
    /// <summary>Spawns a lasting player, named as the game names its clone of the prefab.</summary>
    public static PlayerController Create(string prefabPath)
    {
        var go = new GameObject(prefabPath + "(Clone)");
        DontDestroyOnLoad(go);
        return go.AddComponent<PlayerController>();
    }
}

public class GameUIRoot : MonoBehaviour
{
    public static GameUIRoot Instance;
    private void Awake() { Instance = this; }
}

public class dfInputManager : MonoBehaviour
{
    /// <summary>Frames whose input reached the game's UI.</summary>
    public int HandledFrames;
    private void Update() { HandledFrames++; }
}

public class dfLabel : MonoBehaviour
{
    /// <summary>The game's string table, filled by the host.</summary>
    public static readonly Dictionary<string, string> Strings = new Dictionary<string, string>();
    public string Text;

    public string ForceGetLocalizedValue(string key)
    {
        string value;
        return Strings.TryGetValue(key, out value) ? value : key;
    }
}

public class tk2dBaseSprite : MonoBehaviour { public bool OutlineVisible = true; }
public class TalkDoerLite : MonoBehaviour { public bool IsInteractable = true; }
public class SpeculativeRigidbody : MonoBehaviour { }
public class DungeonPrerequisite { public bool Met; }

public static class SpriteOutlineManager
{
    public static void ToggleOutlineRenderers(tk2dBaseSprite sprite, bool value) { sprite.OutlineVisible = value; }
}

public class FoyerCharacterSelectFlag : MonoBehaviour
{
    public string CharacterPrefabPath;
    public bool IsCoopCharacter;
    /// <summary>Set where the game marks the character unavailable.</summary>
    public bool Unavailable;
    public DungeonPrerequisite[] prerequisites = new DungeonPrerequisite[0];
    public GameObject OverheadElement;

    public tk2dBaseSprite sprite { get { return GetComponent<tk2dBaseSprite>(); } }
    public TalkDoerLite talkDoer { get { return GetComponent<TalkDoerLite>(); } }
    public SpeculativeRigidbody specRigidbody { get { return GetComponent<SpeculativeRigidbody>(); } }

    public bool PrerequisitesFulfilled() { return prerequisites.All(p => p.Met); }
    public bool CanBeSelected() { return !Unavailable; }

    public void ClearOverheadElement()
    {
        Destroy(OverheadElement);
        OverheadElement = null;
    }

    // Kept out of line, so that a Harmony postfix runs wherever the game calls them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedCharacterCallback(PlayerController newCharacter) { ShowUnlessPlayed(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCoopChangedCallback() { ShowUnlessPlayed(); }

    /// <summary>Shows the flag again, unless its character is the one now played (the secondary
    /// player for a co-op flag, the primary otherwise), which it hides.</summary>
    private void ShowUnlessPlayed()
    {
        PlayerController player = IsCoopCharacter ? GameManager.Instance.SecondaryPlayer : GameManager.Instance.PrimaryPlayer;
        bool shown = !(player && player.name == CharacterPrefabPath + "(Clone)");
        gameObject.SetActive(shown);
        SpriteOutlineManager.ToggleOutlineRenderers(sprite, shown);
        talkDoer.IsInteractable = shown;
    }
}

public class Foyer : MonoBehaviour
{
    /// <summary>The flags the player can pick, as the last setup returned them.</summary>
    public List<FoyerCharacterSelectFlag> CurrentChoices = new List<FoyerCharacterSelectFlag>();

    /// <summary>Loads the hub as a new active scene: one flag per prefab path, each with its
    /// sprite, talk doer, rigidbody and an overhead element holding an empty NameLabel.</summary>
    public static Foyer LoadHub(IEnumerable<string> prefabPaths)
    {
        SceneManager.LoadScene("Foyer");
        foreach (string path in prefabPaths)
        {
            var go = new GameObject(path);
            go.AddComponent<tk2dBaseSprite>();
            go.AddComponent<TalkDoerLite>();
            go.AddComponent<SpeculativeRigidbody>();
            var flag = go.AddComponent<FoyerCharacterSelectFlag>();
            flag.CharacterPrefabPath = path;
            flag.OverheadElement = new GameObject("Overhead");
            var label = new GameObject("NameLabel");
            label.transform.SetParent(flag.OverheadElement.transform);
            label.AddComponent<dfLabel>();
        }
        return new GameObject("Foyer").AddComponent<Foyer>();
    }

    private IEnumerator Start()
    {
        CurrentChoices = SetUpCharacterCallbacks(SceneFlags());
        yield break;
    }

    /// <summary>A pick, refused unless the flag is among the current choices.</summary>
    private IEnumerator HandleCharacterSelect(FoyerCharacterSelectFlag picked)
    {
        if (!CurrentChoices.Contains(picked)) yield break;
        GameManager.Instance.PrimaryPlayer = PlayerController.Create(picked.CharacterPrefabPath);
        List<FoyerCharacterSelectFlag> flags = SceneFlags();
        foreach (FoyerCharacterSelectFlag flag in flags) flag.OnSelectedCharacterCallback(GameManager.Instance.PrimaryPlayer);
        CurrentChoices = SetUpCharacterCallbacks(flags);
    }

    private static List<FoyerCharacterSelectFlag> SceneFlags() { return Resources.FindObjectsOfTypeAll<FoyerCharacterSelectFlag>().ToList(); }

    /// <summary>Hooks up the flags and returns those that can be chosen.</summary>
    private static List<FoyerCharacterSelectFlag> SetUpCharacterCallbacks(List<FoyerCharacterSelectFlag> flags)
    {
        return flags.Where(f => f.PrerequisitesFulfilled() && f.CanBeSelected()).ToList();
    }
}
