// Stand-in for the game's own classes that the mod's patches and minigame use (global namespace,
// as in the game's Assembly-CSharp): each does the plain game behaviour that a patch replaces or
// extends, so the patch's effect can be seen. Methods that the mod patches are kept from inlining
// so Harmony's patches take effect when the game calls them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed class LiquidStack
{
    public string liquidId;
    public float amount;
    public LiquidStack(string liquidId, float amount) { this.liquidId = liquidId; this.amount = amount; }
}

public sealed class LiquidType
{
    public string id;
    public Color color;
}

public static class Liquids
{
    public static Dictionary<string, LiquidType> Registry = new Dictionary<string, LiquidType>
    {
        ["water"] = new LiquidType { id = "water", color = new Color(0.6f, 0.8f, 1f, 0.5f) },
        ["milk"] = new LiquidType { id = "milk", color = new Color(1f, 1f, 0.95f) },
        ["coffee"] = new LiquidType { id = "coffee", color = new Color(0.3f, 0.18f, 0.1f) },
        ["oil"] = new LiquidType { id = "oil", color = new Color(0.9f, 0.8f, 0.2f) },
        ["biochem"] = new LiquidType { id = "biochem", color = new Color(0.4f, 0.9f, 0.3f) },
        ["saline"] = new LiquidType { id = "saline", color = new Color(0.9f, 0.95f, 1f, 0.4f) }
    };
}

public sealed class ItemInfo
{
    public string fullName, description, category;
    public float weight;
    public int value;
    public bool combineable, untradeable, waterContainer;
    public float capacity;
    public List<string> tags = new List<string>();
    public void SetTags() { tags = new List<string> { category }; }
}

public class Item : MonoBehaviour
{
    public static Dictionary<string, ItemInfo> GlobalItems;
    public string id;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetupItems()
    {
        GlobalItems = new Dictionary<string, ItemInfo>
        {
            ["glass"] = new ItemInfo { fullName = "Glass", category = "container", combineable = true, waterContainer = true, capacity = 250f },
            ["bottle"] = new ItemInfo { fullName = "Bottle", category = "container", combineable = true, waterContainer = true, capacity = 1000f },
            ["waterbottle"] = new ItemInfo { fullName = "Water bottle", category = "container", combineable = true, waterContainer = true, capacity = 500f },
            ["milk"] = new ItemInfo { fullName = "Milk carton", category = "container", combineable = true, waterContainer = true, capacity = 1000f },
            ["syringe"] = new ItemInfo { fullName = "Syringe", category = "medical", combineable = true, waterContainer = true, capacity = 10f },
            ["plasticchunk"] = new ItemInfo { fullName = "Plastic chunk", category = "material" },
            ["knife"] = new ItemInfo { fullName = "Knife", category = "tool" }
        };
    }
}

/// <summary>A liquid container: its stacks in order, drained in proportion to their amounts.</summary>
public class WaterContainerItem : MonoBehaviour
{
    public List<LiquidStack> stack = new List<LiquidStack>();
    public float Capacity = 250f;
    public float condition = 1f;
    public float CurrentTotal => stack.Where(s => s != null).Sum(s => s.amount);
    public float SpaceLeft => Capacity - CurrentTotal;

    public List<float> CalculateDrain(float amount)
    {
        float total = CurrentTotal;
        float share = total > 0f ? Math.Min(1f, amount / total) : 0f;
        return stack.Select(s => s == null ? 0f : s.amount * share).ToList();
    }

    public void Drain(List<float> amounts)
    {
        for (int i = 0; i < amounts.Count && i < stack.Count; i++)
        {
            if (stack[i] != null) stack[i].amount -= amounts[i];
        }
        stack.RemoveAll(s => s == null || s.amount <= 0.0001f);
        UpdateCondition();
    }

    /// <summary>Adds up to the space left and returns what was taken.</summary>
    public float AddLiquid(string liquidId, float amount)
    {
        float added = Math.Max(0f, Math.Min(amount, SpaceLeft));
        if (added <= 0f) return 0f;
        LiquidStack existing = stack.FirstOrDefault(s => s != null && s.liquidId == liquidId);
        if (existing != null) existing.amount += added;
        else stack.Add(new LiquidStack(liquidId, added));
        UpdateCondition();
        return added;
    }

    public void UpdateCondition() => condition = Capacity > 0f ? Mathf.Clamp01(CurrentTotal / Capacity) : 0f;

    /// <summary>The game's instant pour: as much of the source as fits moves into the receiver.</summary>
    public static void Pour(WaterContainerItem receiver, WaterContainerItem source)
    {
        float amount = Math.Min(receiver.SpaceLeft, source.CurrentTotal);
        if (amount <= 0f) return;
        List<string> ids = source.stack.Select(s => s.liquidId).ToList();
        List<float> drain = source.CalculateDrain(amount);
        source.Drain(drain);
        for (int i = 0; i < drain.Count; i++) receiver.AddLiquid(ids[i], drain[i]);
    }
}

public class Body : MonoBehaviour
{
    public readonly List<Item> inventory = new List<Item>();
    public bool conscious = true;

    public bool CanCombine(Item it1, Item it2) =>
        it1 != it2 && Item.GlobalItems != null
        && Item.GlobalItems.TryGetValue(it1.id, out ItemInfo first) && first.combineable
        && Item.GlobalItems.TryGetValue(it2.id, out ItemInfo second) && second.combineable;

    /// <summary>The game's combine: two liquid containers pour at once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CombineItems(Item it1, Item it2)
    {
        if (!CanCombine(it1, it2)) return;
        if (it1.TryGetComponent(out WaterContainerItem receiver) && it2.TryGetComponent(out WaterContainerItem source))
        {
            WaterContainerItem.Pour(receiver, source);
        }
    }

    public bool FindByIdThorough(string id, ref Item found)
    {
        found = inventory.FirstOrDefault(item => item && item.id == id);
        return found != null;
    }

    public bool DoPickupCheck(Item item, bool silent) => item && inventory.Contains(item);
}

public abstract class Minigame : UnityEngine.Object
{
    public enum HandSpriteType { Default = 0, Circle = 1, Grab = 2 }
    public static MinigameBase game;
    public virtual HandSpriteType HandType() => HandSpriteType.Default;
    public virtual float HandRotOffset() => 0f;
    public virtual string GuideLocaleString() => string.Empty;
    public virtual bool NeedsItem() => true;
    public virtual bool CanExit() => true;
    public virtual void Start() { }
    public virtual void Update(List<RaycastResult> uiCasts) { }
}

/// <summary>Hosts one minigame at a time on a screen-sized rect, with the hand as the pointer.</summary>
public class MinigameBase : MonoBehaviour
{
    public static MinigameBase main;
    public Minigame currentMinigame;
    public RectTransform minigameScreen;
    public RectTransform handTransform;
    public RectTransform spawnedMiniGame;
    public Vector2 handPos;
    public bool handClicking, handStartedClicking, handStoppedClicking;
    public Item minigameItem;

    public static MinigameBase Create(Vector2 screenSize)
    {
        MinigameBase game = new GameObject("MinigameBase", typeof(RectTransform)).AddComponent<MinigameBase>();
        game.minigameScreen = new GameObject("MinigameScreen", typeof(RectTransform)).GetComponent<RectTransform>();
        game.minigameScreen.SetParent(game.transform, false);
        game.minigameScreen.sizeDelta = screenSize;
        game.handTransform = new GameObject("Hand", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
        game.handTransform.SetParent(game.minigameScreen, false);
        game.handTransform.sizeDelta = new Vector2(64f, 64f);
        main = game;
        return game;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartMinigame(Minigame minigame, Item item)
    {
        currentMinigame = minigame;
        minigameItem = item;
        Minigame.game = this;
        minigame.Start();
        UpdateHandSprite(false);
    }

    /// <summary>One frame: the hand follows the pointer (screen-centred) and the minigame updates.</summary>
    public void Step(List<RaycastResult> uiCasts)
    {
        if (currentMinigame == null) return;
        handPos = (Vector2)Input.mousePosition - minigameScreen.rect.size * 0.5f;
        handTransform.anchoredPosition = handPos;
        handStartedClicking = Input.GetMouseButtonDown(0);
        handStoppedClicking = Input.GetMouseButtonUp(0);
        handClicking = Input.GetMouseButton(0);
        currentMinigame.Update(uiCasts);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndMinigame()
    {
        if (spawnedMiniGame) Destroy(spawnedMiniGame.gameObject);
        spawnedMiniGame = null;
        currentMinigame = null;
        UpdateHandSprite(false);
    }

    public Minigame.HandSpriteType handSprite;
    public void UpdateHandSprite(bool force) =>
        handSprite = currentMinigame != null ? currentMinigame.HandType() : Minigame.HandSpriteType.Default;
}

public class PlayerCamera : MonoBehaviour
{
    public static PlayerCamera main;
    public Body body;
    public GameObject liquidDrainObject;
    public Image dragImage;
    public Item dragItem;
    public TextMeshProUGUI radialText;
    public Image radialCircle;
    public bool pauseMenuOpen;

    /// <summary>The game's instant transfer from wat2 into wat1.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartLiquidTransfer(WaterContainerItem wat1, WaterContainerItem wat2) => WaterContainerItem.Pour(wat1, wat2);

    /// <summary>The game's drag hover: over the drain it offers to pour the item out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleWhileDragging(List<RaycastResult> uiCasts)
    {
        dragImage.rectTransform.position = Input.mousePosition;
        radialText.text = uiCasts.Any(c => c.gameObject == liquidDrainObject) ? Locale.GetOther("drain") : "";
    }

    /// <summary>The game's release: over the drain the dragged container is emptied at once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleReleaseDragging(List<RaycastResult> uiCasts)
    {
        if (dragItem && uiCasts.Any(c => c.gameObject == liquidDrainObject) && dragItem.TryGetComponent(out WaterContainerItem container))
        {
            container.Drain(container.CalculateDrain(container.CurrentTotal));
        }
        dragImage.enabled = false;
        dragItem = null;
    }

    /// <summary>The game's input: Escape opens the pause menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleInput()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) pauseMenuOpen = !pauseMenuOpen;
    }
}

public static class ItemLootPool
{
    public static Dictionary<string, List<string>> pool;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitializePool()
    {
        pool = new Dictionary<string, List<string>>();
        foreach (KeyValuePair<string, ItemInfo> item in Item.GlobalItems)
        {
            string category = item.Value.category ?? "misc";
            if (!pool.TryGetValue(category, out List<string> ids)) pool[category] = ids = new List<string>();
            ids.Add(item.Key);
        }
    }
}

public sealed class RecipeResult { public string id; }

public sealed class CraftingQuality
{
    public string quality;
    public CraftingQuality(string quality) { this.quality = quality; }
}

public sealed class RecipeItem
{
    public float amount;
    public bool specific, destroyItem = true, isLiquid;
    public string specificId;
    public CraftingQuality quality;
    public float minimumCondition;
    public RecipeItem(float amount) { this.amount = amount; }
}

public sealed class Recipe
{
    public int INT;
    public RecipeResult result;
    public List<RecipeItem> items = new List<RecipeItem>();
    public Recipes.RecipeCategory category;

    /// <summary>The game's result picture: the result item's own sprite, by its id.</summary>
    public (Sprite, Color) resultSprite
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => (Utils.SpriteFor(result?.id), Color.white);
    }
}

public static class Recipes
{
    public enum RecipeCategory { Items = 0, Medical = 1, Food = 2 }
    public static List<Recipe> recipes;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetUpRecipes()
    {
        recipes = new List<Recipe>
        {
            new Recipe { INT = 2, result = new RecipeResult { id = "glass" }, items = new List<RecipeItem> { new RecipeItem(0f) { specific = true, specificId = "plasticchunk" } } }
        };
    }
}

public static class Utils
{
    private static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

    /// <summary>A blank square sprite named after the item, as the game's atlas would give.</summary>
    public static Sprite SpriteFor(string id)
    {
        if (id == null) return null;
        if (!sprites.TryGetValue(id, out Sprite sprite))
        {
            sprite = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            sprite.name = id;
            sprites[id] = sprite;
        }
        return sprite;
    }

    /// <summary>The game's item spawn: an object with its Item, sprite and, for containers, liquid.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject Create(string id, Vector2 pos, float rot)
    {
        GameObject go = new GameObject(id);
        go.transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, 0f, rot));
        go.AddComponent<SpriteRenderer>().sprite = SpriteFor(id);
        go.AddComponent<Item>().id = id;
        if (Item.GlobalItems != null && Item.GlobalItems.TryGetValue(id, out ItemInfo info) && info.waterContainer)
        {
            go.AddComponent<WaterContainerItem>().Capacity = info.capacity;
        }
        return go;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject Create(string id, Transform trans)
    {
        GameObject go = Create(id, (Vector2)trans.position, trans.eulerAngles.z);
        go.transform.SetParent(trans, true);
        return go;
    }
}

public class Setting
{
    public enum SettingCategory { Gameplay = 0, Graphics = 1, Audio = 2 }
    public string name;
    public SettingCategory category;
}

public sealed class SettingBool : Setting
{
    public bool value;
}

public static class Settings
{
    public static List<Setting> settings = new List<Setting>();

    /// <summary>The game's own defaults; the settings in force are loaded from these.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<Setting> DefaultSettings() => new List<Setting>
    {
        new SettingBool { name = "autosave", value = true, category = Setting.SettingCategory.Gameplay },
        new SettingBool { name = "vsync", value = true, category = Setting.SettingCategory.Graphics }
    };

    public static void Load() => settings = DefaultSettings();

    public static T Get<T>(string name) where T : Setting => settings.OfType<T>().FirstOrDefault(s => s.name == name);
}

public static class Locale
{
    private static readonly Dictionary<string, string> other = new Dictionary<string, string>
    {
        ["drain"] = "Drain",
        ["gamesetautosave"] = "Autosave",
        ["gamesetvsync"] = "VSync"
    };

    /// <summary>The game's lookup: a key with no text comes back as itself.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetOther(string key) => other.TryGetValue(key, out string text) ? text : key;
}

public static class KeyBinds
{
    public static KeyCode GetBind(string name) => name == "expanddesc" ? KeyCode.LeftShift : KeyCode.None;
}

public sealed class FluidManager
{
    public static FluidManager main = new FluidManager();
    public readonly HashSet<(int, int)> flooded = new HashSet<(int, int)>();
    public bool HasLiquid(Vector2Int block) => flooded.Contains((block.x, block.y));
}

public sealed class WorldGeneration
{
    public static WorldGeneration world = new WorldGeneration();
    public Vector2Int WorldToBlockPos(Vector2 position) => new Vector2Int(Mathf.FloorToInt(position.x), Mathf.FloorToInt(position.y));
}

/// <summary>
/// The game's start-up and one scene as the stand-in runs it: item, recipe, loot and setting
/// set-up, then the camera, the player's body, the drain object and the minigame screen.
/// </summary>
public static class GameStartup
{
    public static void Run()
    {
        Item.SetupItems();
        Recipes.SetUpRecipes();
        ItemLootPool.InitializePool();
        Settings.Load();
        PlayerCamera camera = new GameObject("PlayerCamera").AddComponent<PlayerCamera>();
        camera.body = new GameObject("Body").AddComponent<Body>();
        camera.liquidDrainObject = new GameObject("LiquidDrain", typeof(RectTransform), typeof(Image));
        ((RectTransform)camera.liquidDrainObject.transform).anchoredPosition = new Vector2(800f, -400f);
        camera.dragImage = new GameObject("DragImage", typeof(RectTransform)).AddComponent<Image>();
        camera.radialText = new GameObject("RadialText", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        camera.radialCircle = new GameObject("RadialCircle", typeof(RectTransform)).AddComponent<Image>();
        PlayerCamera.main = camera;
        MinigameBase.Create(ScreenSize);
    }

    public static readonly Vector2 ScreenSize = new Vector2(1920f, 1080f);

    /// <summary>The UI raycast: graphics that take rays under the pointer, the last drawn first.</summary>
    public static List<RaycastResult> RaycastAll()
    {
        Vector2 point = (Vector2)Input.mousePosition - ScreenSize * 0.5f;
        // Each result carries only its gameObject, and the order is reverse creation order, where
        // Unity's raycasters sort by depth and also fill in distance, module and screen position.
        return GameObject.All.Where(g => g.activeInHierarchy).Reverse()
            .Where(g => g.GetComponent<Graphic>() is Graphic graphic && graphic.enabled && graphic.raycastTarget
                && graphic.rectTransform.rect.Contains((Vector2)graphic.rectTransform.InverseTransformPoint(point)))
            .Select(g => new RaycastResult { gameObject = g }).ToList();
    }

    private static readonly Dictionary<Type, MethodInfo> Updates = new Dictionary<Type, MethodInfo>();

    /// <summary>
    /// One frame: every active behaviour's Update runs (plug-ins included), the camera reads input,
    /// the open minigame updates, time moves on.
    /// </summary>
    public static void Frame()
    {
        foreach (MonoBehaviour behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
        {
            Type type = behaviour.GetType();
            if (!Updates.TryGetValue(type, out MethodInfo update))
                Updates[type] = update = type.GetMethod("Update", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
            // Only a parameterless Update is invoked. Unity also runs each behaviour's Start once
            // before its first Update, and LateUpdate after all Updates, and this loop does
            // neither.
            if (update != null && behaviour.isActiveAndEnabled) update.Invoke(behaviour, null);
        }
        List<RaycastResult> uiCasts = RaycastAll();
        PlayerCamera.main.HandleInput();
        if (PlayerCamera.main.dragItem) PlayerCamera.main.HandleWhileDragging(uiCasts);
        MinigameBase.main.Step(uiCasts);
        Time.Step(1f / 60f);
    }

    /// <summary>Spawns an item as the game does and, for a container, fills it with one liquid.</summary>
    public static Item Spawn(string id, string liquidId, float amount)
    {
        Item item = Utils.Create(id, Vector2.zero, 0f).GetComponent<Item>();
        if (amount > 0f && item.TryGetComponent(out WaterContainerItem container)) container.AddLiquid(liquidId, amount);
        return item;
    }
}
