// Stand-in for the game with its plug-in loader: loads the mod's assembly, creates its plug-in
// as the loader does, starts the game stand-in and then reads typed commands that drive the game
// through the same methods the game itself calls. "help" lists the commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

internal static class Program
{
    private static readonly Dictionary<string, Item> Items = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);

    private const string Help = @"spawn NAME ITEM [LIQUID AMOUNT]   make an item (glass, bottle, waterbottle, milk, syringe, funnel, ...)
give NAME                          put an item in the player's inventory
transfer NAME1 NAME2               PlayerCamera.StartLiquidTransfer(receiver, source)
combine NAME1 NAME2                Body.CombineItems(receiver, source)
pointer X Y | press [right] | release [right] | key shift|escape down|up
frames N                           run N frames (escape = press Escape for one frame)
drag NAME | drain-hover | drain-release   drag an item over the drain and let go
show [NAMES]                       containers' amounts
minigame | ui                      the open minigame, its sounds playing; its graphics: screen position, rotation, vertices
setting NAME [true|false]  settings  label KEY  loot  recipes  recipe-sprite ID  patches  help  quit
host [PORT] | join PORT [ADDRESS]  with the multiplayer mod loaded (argument multiplayer): host, or join a host
wait MS                            run frames for MS milliseconds of real time (network messages arrive)";

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static void Main(string[] args)
    {
        string modPath = args.FirstOrDefault(arg => arg.EndsWith(".dll")) ?? Path.Combine(AppContext.BaseDirectory, "RealisticLiquidTransfer.dll");
        // The loader loads every plug-in in its folder; the multiplayer mod stand-in only when asked.
        List<Assembly> plugins = new List<Assembly> { Assembly.LoadFrom(modPath) };
        if (args.Contains("multiplayer")) plugins.Insert(0, Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Together.dll")));
        foreach (var plugin in plugins.SelectMany(Chainloader.LoadPlugins)) Console.WriteLine($"loaded plug-in {plugin.GetType().FullName}");
        GameStartup.Run();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0].StartsWith("#")) continue;
            if (a[0] == "quit") break;
            try { Run(a); }
            catch (Exception e) { Console.WriteLine($"error: {e.GetType().Name}: {e.Message}"); }
        }
    }

    /// <summary>An item spawned here by name, or one the multiplayer mod created under that name.</summary>
    private static Item I(string name) => Items.TryGetValue(name, out Item item) ? item
        : UnityEngine.Object.FindObjectsOfType<Item>().First(i => i.gameObject.name == name);

    private static WaterContainerItem C(string name) => I(name).GetComponent<WaterContainerItem>();

    private static void Run(string[] a)
    {
        PlayerCamera camera = PlayerCamera.main;
        switch (a[0])
        {
            case "help": Console.WriteLine(Help); break;
            case "spawn":
                Items[a[1]] = GameStartup.Spawn(a[2], a.Length > 3 ? a[3] : null, a.Length > 4 ? F(a[4]) : 0f);
                Items[a[1]].gameObject.name = a[1];
                Show(a[1]);
                break;
            case "give": camera.body.inventory.Add(I(a[1])); Console.WriteLine($"{a[1]} is in the inventory"); break;
            case "transfer": camera.StartLiquidTransfer(C(a[1]), C(a[2])); Report(a[1], a[2]); break;
            case "combine": camera.body.CombineItems(I(a[1]), I(a[2])); Report(a[1], a[2]); break;
            case "pointer": Input.mousePosition = new Vector3(F(a[1]), F(a[2])); break;
            case "press": Input.Press(a.Length > 1 && a[1] == "right" ? KeyCode.Mouse1 : KeyCode.Mouse0); break;
            case "release": Input.Release(a.Length > 1 && a[1] == "right" ? KeyCode.Mouse1 : KeyCode.Mouse0); break;
            case "key":
                KeyCode key = a[1] == "shift" ? KeyCode.LeftShift : KeyCode.Escape;
                if (a[2] == "down") Input.Press(key); else Input.Release(key);
                break;
            case "frames":
                for (int i = 0, n = int.Parse(a[1]); i < n; i++) GameStartup.Frame();
                Console.WriteLine($"frame {Time.frameCount}, minigame: {Describe()}");
                break;
            case "escape":
                Input.Press(KeyCode.Escape);
                GameStartup.Frame();
                Input.Release(KeyCode.Escape);
                Console.WriteLine($"escape; minigame: {Describe()}, pause menu: {camera.pauseMenuOpen}");
                break;
            case "drag":
                camera.dragItem = I(a[1]);
                camera.dragImage.enabled = true;
                Console.WriteLine($"dragging {a[1]}");
                break;
            case "drain-hover":
                Input.mousePosition = (Vector2)camera.liquidDrainObject.transform.position + GameStartup.ScreenSize * 0.5f;
                camera.HandleWhileDragging(GameStartup.RaycastAll());
                Console.WriteLine($"prompt: '{camera.radialText.text}'");
                break;
            case "drain-release":
                Input.mousePosition = (Vector2)camera.liquidDrainObject.transform.position + GameStartup.ScreenSize * 0.5f;
                camera.HandleReleaseDragging(GameStartup.RaycastAll());
                Console.WriteLine($"released; minigame: {Describe()}");
                break;
            case "show":
                foreach (string name in a.Length > 1 ? a.Skip(1) : Items.Keys) Show(name);
                break;
            case "minigame":
                Console.WriteLine(Describe());
                // The liquid the simulation counts in each container (receiving, source) this frame.
                if (MinigameBase.main.currentMinigame is Minigame open && open.GetType().GetField("currentContainerLiquidAmounts", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(open) is float[] amounts)
                    Console.WriteLine($"in containers: {string.Join(", ", amounts.Select(x => x.ToString("0.#", CultureInfo.InvariantCulture)))}");
                // The sounds playing now; a one-shot's loudness is its PlayOneShot scale.
                foreach (AudioSource source in UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(s => s.isPlaying))
                    Console.WriteLine($"audio {source.gameObject.name}: {source.clip.name}, volume {source.volume * (source.lastOneShotVolume > 0f ? source.lastOneShotVolume : 1f):0.##}");
                break;
            case "ui":
                foreach (var g in MinigameBase.main.minigameScreen.GetComponentsInChildren<UnityEngine.UI.Graphic>())
                {
                    if (!g.gameObject.activeInHierarchy) continue;
                    Vector2 p = (Vector2)g.rectTransform.TransformPoint(g.rectTransform.rect.center) + GameStartup.ScreenSize * 0.5f;
                    Vector2 size = Vector2.Scale(g.rectTransform.rect.size, g.transform.lossyScale);
                    Console.WriteLine($"{g.gameObject.name}: screen ({p.x:0}, {p.y:0}), size {size.x:0}x{size.y:0}, rotation {g.transform.eulerAngles.z:0}, vertices {g.Rebuild().currentVertCount}{(g.mainTexture is Texture2D t && !(g is UnityEngine.UI.Image) ? $", drawn texture pixels {t.GetPixels32().Count(c => c.r > 0)}" : "")}");
                }
                break;
            case "setting":
                SettingBool setting = Settings.Get<SettingBool>(a[1]) ?? throw new ArgumentException($"no setting '{a[1]}'");
                if (a.Length > 2) setting.value = bool.Parse(a[2]);
                Console.WriteLine($"{setting.name} = {setting.value}");
                break;
            case "settings":
                foreach (Setting s in Settings.settings)
                    Console.WriteLine($"{s.category}: {s.name} = {(s as SettingBool)?.value} '{Locale.GetOther("gameset" + s.name)}'");
                break;
            case "label": Console.WriteLine(Locale.GetOther(a[1])); break;
            case "loot":
                foreach (var pool in ItemLootPool.pool) Console.WriteLine($"{pool.Key}: {string.Join(", ", pool.Value)}");
                break;
            case "recipes":
                foreach (Recipe r in Recipes.recipes)
                    Console.WriteLine($"{r.result.id} ({r.category}, INT {r.INT}): {string.Join(", ", r.items.Select(i => i.specificId ?? i.quality?.quality))}");
                break;
            case "recipe-sprite":
                var (sprite, _) = Recipes.recipes.First(r => r.result.id == a[1]).resultSprite;
                Console.WriteLine($"{a[1]}: sprite {sprite?.rect.width}x{sprite?.rect.height} '{sprite?.name}'");
                break;
            case "patches":
                foreach (MethodBase method in Harmony.GetAllPatchedMethods())
                {
                    Patches info = Harmony.GetPatchInfo(method);
                    Console.WriteLine($"{method.DeclaringType?.Name}.{method.Name}: {info.Prefixes.Count} prefix, {info.Postfixes.Count} postfix");
                }
                break;
            case "host": case "join": Multiplayer(a); break;
            case "wait":
                for (var clock = System.Diagnostics.Stopwatch.StartNew(); clock.ElapsedMilliseconds < int.Parse(a[1]); System.Threading.Thread.Sleep(5)) GameStartup.Frame();
                Console.WriteLine($"frame {Time.frameCount}, minigame: {Describe()}");
                break;
            default: Console.WriteLine("unknown command; try help"); break;
        }
    }

    /// <summary>Kept apart from Run so that the multiplayer mod is only loaded when asked for.</summary>
    private static void Multiplayer(string[] a)
    {
        if (a[0] == "host") Together.Net.StartHost(a.Length > 1 ? int.Parse(a[1]) : 0);
        else Together.Net.Join(a.Length > 2 ? a[2] : "localhost", int.Parse(a[1]));
        Console.WriteLine($"{a[0]}: running {Together.Net.IsRunning}, port {Together.Net.Port}");
    }

    private static string Describe() => MinigameBase.main.currentMinigame is Minigame m ? m.GetType().Name : "none";

    private static void Report(string first, string second)
    {
        Console.WriteLine($"minigame: {Describe()}");
        Show(first);
        Show(second);
    }

    private static void Show(string name)
    {
        Item item = I(name);
        WaterContainerItem c = item.GetComponent<WaterContainerItem>();
        Console.WriteLine(c == null
            ? $"{name}: {item.id}"
            : $"{name}: {item.id} {c.CurrentTotal.ToString("0.##", CultureInfo.InvariantCulture)}/{c.Capacity} " +
              string.Join(" ", c.stack.Select(s => $"{s.liquidId}={s.amount.ToString("0.##", CultureInfo.InvariantCulture)}")));
    }
}
