// The start: plays the host's part around the add-on, the plug-in loader's and the game's, on the
// stand-ins in stubs/. One line of standard input is one frame; README lists the commands.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Gunfiguration;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: example CONFIG_DIR [CHARACTER[+][!][~][=Name] ...]");
    return 2;
}
Paths.ConfigPath = args[0];
string[] characters = args.Length > 1 ? args.Skip(1).ToArray() : new[] { "PlayerRogue", "PlayerConvict", "PlayerMarine", "PlayerGuide", "PlayerRobot", "PlayerBullet", "PlayerEevee", "PlayerGunslinger", "PlayerCoopCultist+" };

// The game's lasting objects.
var manager = new GameObject("GameManager").AddComponent<GameManager>();
Object.DontDestroyOnLoad(manager);
manager.PrimaryPlayer = PlayerController.Create(Prefab(characters[0]));
Object.DontDestroyOnLoad(new GameObject("UI Root").AddComponent<GameUIRoot>());
Object.DontDestroyOnLoad(new GameObject("Input").AddComponent<dfInputManager>());

// The loader: the built add-on's BepInPlugin class, added to a lasting object of its own.
Assembly addOn = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "CharacterDisabler.dll"));
var loader = new GameObject("BepInEx_Manager");
Object.DontDestroyOnLoad(loader);
loader.AddComponent(addOn.GetTypes().First(t => t.IsDefined(typeof(BepInPlugin), false)));

Foyer foyer = EnterHub();
string line;
for (int frame = 1; (line = Console.ReadLine()) != null; frame++)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    KeyCode key = KeyCode.None;
    Vector2? click = null;
    switch (words.FirstOrDefault())
    {
        case null: break;
        case "click": click = new Vector2(float.Parse(words[1]), float.Parse(words[2])); break;
        case "pick": foyer.gameObject.SendMessage("HandleCharacterSelect", Flags().First(f => f.CharacterPrefabPath == words[1])); break;
        case "coop":
            manager.SecondaryPlayer = PlayerController.Create(Flags().First(f => f.IsCoopCharacter).CharacterPrefabPath);
            foreach (FoyerCharacterSelectFlag flag in Flags()) flag.OnCoopChangedCallback();
            break;
        case "pause": if (manager.IsPaused) manager.Unpause(); else manager.PauseRaw(false); break;
        case "gunfig": Gunfig.Get("Character Disabler").Press("open"); break;
        case "hub": foyer = EnterHub(); break;
        case "leave": SceneManager.LoadScene("Elsewhere"); break;
        default: key = (KeyCode)Enum.Parse(typeof(KeyCode), words[0]); break;
    }
    EngineHost.Frame(key, click);
    Console.WriteLine("frame {0}: {1}", frame, line);
    foreach (var drawn in EngineHost.Drawn.Where(d => d.Key != "")) Console.WriteLine("  gui {0} {1}", drawn.Value, drawn.Key);
    Console.WriteLine("  choices: " + string.Join(", ", foyer ? foyer.CurrentChoices.Select(f => f.CharacterPrefabPath) : new string[0]));
    Console.WriteLine("  flags: " + string.Join(", ", Flags().Select(f => f.CharacterPrefabPath + (f.gameObject.activeSelf ? " on" : " off"))));
}
Object.Destroy(loader);
return 0;

// The hub scene, one flag per character; after the prefab path, + makes it co-op, ! locked (an
// unmet prerequisite), ~ unavailable, and =Name puts Name on its overhead NameLabel.
Foyer EnterHub()
{
    Foyer hub = Foyer.LoadHub(characters.Select(Prefab));
    foreach (string character in characters)
    {
        string marks = character.Split('=')[0];
        FoyerCharacterSelectFlag flag = Flags().First(f => f.CharacterPrefabPath == Prefab(character));
        flag.IsCoopCharacter = marks.Contains('+');
        flag.Unavailable = marks.Contains('~');
        if (marks.Contains('!')) flag.prerequisites = new[] { new DungeonPrerequisite() };
        if (character.Contains('=')) flag.OverheadElement.GetComponentsInChildren<dfLabel>(true)[0].Text = character.Substring(marks.Length + 1);
    }
    hub.gameObject.SendMessage("Start");
    return hub;
}

static string Prefab(string character) => character.Split('=')[0].TrimEnd('+', '!', '~');

static FoyerCharacterSelectFlag[] Flags() => Resources.FindObjectsOfTypeAll<FoyerCharacterSelectFlag>();
