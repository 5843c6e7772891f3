// The host example: does the game's and BepInEx's part of loading and driving the plugin, and no
// more. It loads DIR/RareSkeletonMod.dll, adds each [BepInPlugin] class to a GameObject, then runs
// one command a line from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RareSkeletonHost
{
    /// <summary>
    /// Load must run before Run: it resets the engine, the local users and the option page that the
    /// commands then read and change.
    /// </summary>
    public static class Host
    {
        private const string Usage = "Commands: frames N [STEP] | key NAME [HELD...] | player X Y Z [SPEED] | camera X Y Z | scene NAME | "
            + "teleporter charge|charged | options | set NAME VALUE | press NAME | show | quit";

        /// <summary>
        /// Holds one plugin component per object; emptied by Load and destroyed on quit, which is
        /// what sends the plugins OnDestroy.
        /// </summary>
        private static readonly List<GameObject> Plugins = new List<GameObject>();

        public static void Main(string[] args)
        {
            Load(args.Length > 0 ? args[0] : AppContext.BaseDirectory);
            string line;
            do
            {
                // End of input counts as quit, so a piped script that lacks quit still destroys
                // the plugins.
                line = Console.ReadLine() ?? "quit";
                if (Console.IsInputRedirected) Console.WriteLine("> " + line);
            }
            while (Run(line));
        }

        /// <summary>Starts a fresh world and adds each [BepInPlugin] class of DIR/RareSkeletonMod.dll to a GameObject.</summary>
        public static void Load(string dir)
        {
            // Number parsing in the commands and number text written by the plugin then follow one
            // rule on every machine: "0.5" reads as a half even where the local decimal mark is a
            // comma.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // These resets let Load run again, as tests may do. Without them, old objects, the
            // player and old options would linger, and every option would appear twice.
            Engine.Reset();
            LocalUserManager.localUsers.Clear();
            ModSettingsManager.options.Clear();
            Plugins.Clear();
            string path = Path.GetFullPath(Path.Combine(dir, "RareSkeletonMod.dll"));
            // A fresh load context per Load gives a new copy of the plugin's types, so static
            // state from an earlier load does not carry over.
            Assembly assembly = new AssemblyLoadContext(path).LoadFromAssemblyPath(path);
            foreach (Type type in assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            {
                // The object is kept so that a scene command does not destroy the plugin, and
                // AddComponent runs the plugin's Awake at once.
                GameObject go = Kept(type.Name);
                go.AddComponent(type);
                Plugins.Add(go);
            }
        }

        /// <summary>Runs one command; false once the host is to end.</summary>
        public static bool Run(string line)
        {
            // Empty entries are dropped, so runs of spaces act as one and a blank line does
            // nothing.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            try
            {
                switch (words[0])
                {
                    case "frames":
                        // For example "frames 5 0.2" runs five frames of 0.2 s each, one second in
                        // all. With no step, each frame is 0.1 s, and an N of zero or less runs
                        // none.
                        float step = words.Length > 2 ? float.Parse(words[2]) : 0.1f;
                        for (int i = int.Parse(words[1]); i > 0; i--) Engine.RunFrame(step);
                        break;
                    case "key":
                        // For example "key f8 leftshift" presses F8 in the next frame with
                        // LeftShift held; key names ignore case.
                        Engine.PressKey(Key(words[1]), words.Skip(2).Select(Key).ToArray());
                        break;
                    case "player":
                        PlacePlayer(At(words), words.Length > 4 ? float.Parse(words[4]) : 7f);
                        break;
                    case "camera":
                        Camera camera = Camera.main ?? Kept("Main Camera").AddComponent<Camera>();
                        camera.transform.position = At(words);
                        break;
                    case "scene":
                        SceneManager.LoadScene(words[1]);
                        break;
                    // A lone "teleporter" throws on words[1] and is reported; any other second
                    // word falls through to the usage text.
                    case "teleporter" when words[1] == "charge":
                        Teleporter().StartCharging();
                        break;
                    case "teleporter" when words[1] == "charged":
                        Teleporter().FinishCharging();
                        break;
                    case "options":
                        Sprite icon = ModSettingsManager.icon;
                        Console.WriteLine(ModSettingsManager.description);
                        Console.WriteLine(icon == null ? "icon: none" : $"icon: {icon.rect.width}x{icon.rect.height}");
                        ModSettingsManager.options.ForEach(o => Console.WriteLine("  " + o));
                        break;
                    case "set":
                        // The name is one word and the value is the rest of the line, so "set Key
                        // F8 + LeftShift" passes "F8 + LeftShift".
                        Option<ConfigOption>(words[1]).Set(string.Join(" ", words.Skip(2)));
                        break;
                    case "press":
                        // A button's name is the whole rest of the line and may hold spaces.
                        // Option<T> looks only at buttons, so a config option of the same name is
                        // never pressed.
                        Option<GenericButtonOption>(string.Join(" ", words.Skip(1))).Press();
                        break;
                    case "show":
                        Show();
                        break;
                    case "quit":
                        Plugins.ForEach(Object.Destroy);
                        return false;
                    default:
                        Console.WriteLine(Usage);
                        break;
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is InvalidOperationException)
            {
                // Only these kinds of error, which come from bad or missing words, are reported
                // with the usage. Any other exception leaves Run and ends the host.
                Console.WriteLine($"{e.Message} {Usage}");
            }
            return true;
        }

        private static KeyCode Key(string name) => Enum.Parse<KeyCode>(name, true);

        private static Vector3 At(string[] words) => new Vector3(float.Parse(words[1]), float.Parse(words[2]), float.Parse(words[3]));

        private static GameObject Kept(string name)
        {
            var go = new GameObject(name);
            Object.DontDestroyOnLoad(go);
            return go;
        }

        /// <summary>
        /// Returns the first option of type T with that exact name. With none, the
        /// ArgumentException carries the name into Run's message.
        /// </summary>
        private static T Option<T>(string name) where T : BaseOption =>
            ModSettingsManager.options.OfType<T>().FirstOrDefault(o => o.Name == name) ?? throw new ArgumentException($"No option '{name}' on the page.");

        /// <summary>
        /// A teleporter made here sits on an object that is not kept, so a scene load removes it.
        /// </summary>
        private static TeleporterInteraction Teleporter() =>
            TeleporterInteraction.instance ?? new GameObject("Teleporter").AddComponent<TeleporterInteraction>();

        /// <summary>Places the local player's body, made on first use with 100 health.</summary>
        private static void PlacePlayer(Vector3 position, float moveSpeed)
        {
            CharacterBody body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            if (body == null)
            {
                GameObject go = Kept("Player");
                body = go.AddComponent<CharacterBody>();
                body.healthComponent = go.AddComponent<HealthComponent>();
                body.healthComponent.health = 100f;
                // It is registered as the first local user so that later player and show commands
                // find this same body.
                LocalUserManager.localUsers.Add(new LocalUser { cachedBody = body });
            }
            body.transform.position = position;
            body.moveSpeed = moveSpeed;
        }

        private static void Show()
        {
            GameObject runner = GameObject.Find("SkeletonRunner");
            if (runner == null)
            {
                Console.WriteLine("skeleton: none");
            }
            else
            {
                Image image = runner.GetComponent<Image>();
                var rect = (RectTransform)runner.transform;
                // Sprite rects count y up from the texture's bottom, so the row is counted down
                // from the top. A 256-high texture with 64-high cells and cell.y 128 gives (256 -
                // 128) / 64 - 1 = 1, the second row; the column is cell.x / cell.width.
                Rect cell = image.sprite.rect;
                float row = (image.sprite.texture.height - cell.y) / cell.height - 1;
                Console.WriteLine($"skeleton: {(image.enabled ? "shown" : "hidden")}, cell ({cell.x / cell.width}, {row}), at {rect.anchoredPosition}, "
                    + $"size {rect.sizeDelta}, facing {(rect.localScale.x < 0 ? "left" : "right")}");
            }
            GameObject man = GameObject.Find("UmbrellaManStalker");
            // The quad's visible face is its -Z side, so he faces the opposite of its forward.
            Console.WriteLine(man == null ? "umbrella man: none"
                : $"umbrella man: {(man.activeSelf ? "shown" : "hidden")} at {man.transform.position}, "
                + $"size {man.transform.localScale.x:0.00}x{man.transform.localScale.y:0.00}, faces {Vector3.zero - man.transform.forward}");
            HealthComponent health = LocalUserManager.GetFirstLocalUser()?.cachedBody.healthComponent;
            Console.WriteLine(health == null ? "player: none" : $"player: health {health.health}");
        }
    }
}
