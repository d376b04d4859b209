// Stand-in for the game's own classes (SuperFantasyKingdom, .UI, .Buildings): the managers, data
// and handlers the Daybook plug-in reads, patches or subscribes to, as plain state a host sets.
// Each manager's static Instance is set by the host. The game's events are raised by the methods
// where the game raises them (AddResource, StartMorning, InitGame, NotifyBeforeSave,
// SetWorkerView); the direct setters (SetCoins, SetFaith...) only change stock and raise nothing.
// Every method the plug-in patches runs for real and is never inlined.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SuperFantasyKingdom.Buildings;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SuperFantasyKingdom
{
    public enum ResourceType
    {
        None = 0, Wood, Stone, Iron, Berries, Bread, Fish,
        Coin, Mana, Stars, SuperMetal, Worship, Soup, Ashcanned, Crowns, Faith, Souls, Gears, LevelTokens
    }

    public enum Race { None, Humans, Elves, Dwarves }

    public class ResourceData
    {
        public ResourceType type;
        public string name, stringTitle;
        public Sprite icon;
        public bool isFood;
        public string GetName() => stringTitle;
    }

    /// <summary>Faith is kept by FaithManager and read through here.</summary>
    public class ResourceManager
    {
        public static ResourceManager Instance { get; set; }
        public static event Action<ResourceType> OnResourceAmountChanged;
        private readonly Dictionary<ResourceType, int> stock = new Dictionary<ResourceType, int>();
        public List<ResourceType> Foods { get; } = new List<ResourceType>();
        public Dictionary<ResourceType, int> StartingResources { get; } = new Dictionary<ResourceType, int>();

        public int GetResourceAvailableAmount(ResourceType type, bool includeReserved) =>
            type == ResourceType.Faith ? FaithManager.Instance?.GetFaith() ?? 0 :
            stock.TryGetValue(type, out int amount) ? amount : 0;
        public List<ResourceType> GetFoods() => Foods;
        public Dictionary<ResourceType, int> GetStartingResourcesDictionary() => StartingResources;

        /// <summary>The game's usual path: changes the stock and raises OnResourceAmountChanged.</summary>
        public void AddResource(ResourceType type, int amount)
        {
            stock[type] = GetResourceAvailableAmount(type, true) + amount;
            OnResourceAmountChanged?.Invoke(type);
        }

        [MethodImpl(MethodImplOptions.NoInlining)] public void SetCoins(int value) => stock[ResourceType.Coin] = value;
        [MethodImpl(MethodImplOptions.NoInlining)] public void AddToCoins(int value) => Add(ResourceType.Coin, value);
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetShards(int value) => stock[ResourceType.Mana] = value;
        [MethodImpl(MethodImplOptions.NoInlining)] public void AddToShards(int value) => Add(ResourceType.Mana, value);
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetStars(int value) => stock[ResourceType.Stars] = value;
        [MethodImpl(MethodImplOptions.NoInlining)] public void AddToStars(int value) => Add(ResourceType.Stars, value);
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetSuperMetal(int value) => stock[ResourceType.SuperMetal] = value;
        [MethodImpl(MethodImplOptions.NoInlining)] public void AddToSuperMetal(int value) => Add(ResourceType.SuperMetal, value);
        private void Add(ResourceType type, int value) => stock[type] = GetResourceAvailableAmount(type, true) + value;
    }

    public class FaithManager
    {
        public static FaithManager Instance { get; set; }
        private int faith;
        public int GetFaith() => faith;
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetFaith(int value) => faith = value;
    }

    public class RaceManager
    {
        public static RaceManager Instance { get; set; }
        public Race Race { get; set; }
        public Dictionary<ResourceType, ResourceData> Data { get; } = new Dictionary<ResourceType, ResourceData>();
        public List<ResourceData> MainResources { get; } = new List<ResourceData>();
        public Race GetRace() => Race;
        public ResourceData GetResourceData(ResourceType type) => Data.TryGetValue(type, out ResourceData data) ? data : null;
        public List<ResourceData> GetMainResources() => MainResources;
    }

    public class CityManager
    {
        public static CityManager Instance { get; set; }
        public static event Action<bool> WorkerToggle;
        public List<BuildingCity> Buildings { get; } = new List<BuildingCity>();
        public List<BuildingCity> GetBuildings() => Buildings;
        /// <summary>Opens or closes the worker view, as the game's worker button does.</summary>
        public void SetWorkerView(bool open) => WorkerToggle?.Invoke(open);
    }

    public class GameManager
    {
        public static GameManager Instance { get; set; }
        public static event Action OnGameInit, BeforeSave;
        public bool Loaded { get; set; } = true;
        public bool Unloading { get; set; }
        public bool IsGameLoaded() => Loaded;
        public bool IsUnloading() => Unloading;
        public void InitGame() => OnGameInit?.Invoke();
        public void NotifyBeforeSave() => BeforeSave?.Invoke();
    }

    public class GameData { public string hash; }

    public class GameDataManager
    {
        public static GameDataManager Instance { get; set; }
        private readonly string runID;
        private GameData m_GameData;
        public GameDataManager(string runID) => this.runID = runID;
        public string GetRunID() => runID;
        public int Loads { get; private set; }
        /// <summary>Stands for the game reading a save file into m_GameData before Load applies it.</summary>
        public void ReadSave(GameData data) => m_GameData = data;
        [MethodImpl(MethodImplOptions.NoInlining)] public void Load() { if (m_GameData != null) Loads++; }
    }

    public static class SaveManager
    {
        public static Dictionary<string, string> Files { get; } = new Dictionary<string, string>();
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Save(string name, string json) => Files[name] = json;
    }

    public class DaytimeManager
    {
        public static DaytimeManager Instance { get; set; }
        public static event Action<int> OnMorningStart;
        public void StartMorning(int day) => OnMorningStart?.Invoke(day);
    }

    public class SettingsManager
    {
        public static SettingsManager Instance { get; set; }
        public int Profile { get; set; }
        public int GetProfile() => Profile;
    }

    public class PauseMenuManger
    {
        public static PauseMenuManger Instance { get; set; }
        public bool Menu { get; set; }
        public bool Open { get; set; }
        public bool InMenu() => Menu;
        public bool IsOpen() => Open;
    }

    public class GamepadManager
    {
        public static GamepadManager Instance { get; set; }
        public bool GamepadInUse { get; set; }
        public PlayerInput Player { get; set; }
        /// <summary>Button prompt sprites by binding path (with "Processor" appended for processed bindings).</summary>
        public Dictionary<string, Sprite> Prompts { get; } = new Dictionary<string, Sprite>();
        public bool IsGamepadInUse() => GamepadInUse;
        public PlayerInput GetPlayerInput() => Player;
        public Sprite GetButtonPrompt(string path) => Prompts.TryGetValue(path, out Sprite sprite) ? sprite : null;
    }

    /// <summary>Listens to Game/PauseToggle and Game/ChangeGameSpeed; the handlers record what they did.</summary>
    public class GameInputManager
    {
        public GameInputManager(PlayerInput input)
        {
            input.actions.FindAction("Game/PauseToggle", true).performed += PauseToggle;
            input.actions.FindAction("Game/ChangeGameSpeed", true).performed += TimeButton;
        }
        public bool Paused { get; private set; }
        public int SpeedChanges { get; private set; }
        [MethodImpl(MethodImplOptions.NoInlining)] private void PauseToggle(InputAction.CallbackContext context) { if (context.performed) Paused = !Paused; }
        [MethodImpl(MethodImplOptions.NoInlining)] private void TimeButton(InputAction.CallbackContext context) { if (context.performed) SpeedChanges++; }
    }
}

namespace SuperFantasyKingdom.Buildings
{
    public class BuildingStorage
    {
        private readonly int[] spaces;
        public BuildingStorage(int[] spaces) => this.spaces = spaces;
        public int[] GetStorageSpaces() => spaces;
    }

    public class BuildingCity
    {
        private readonly BuildingStorage storage;
        /// <summary>Storage capacity per ResourceType index.</summary>
        public BuildingCity(params int[] spaces) => storage = new BuildingStorage(spaces);
        public BuildingStorage GetStorage() => storage;
    }
}

namespace SuperFantasyKingdom.UI
{
    public class UIHeader : MonoBehaviour { }

    public class UIManager
    {
        public static UIManager Instance { get; set; }
        public bool WorldInteractable { get; set; } = true;
        public bool IsWorldInteractable() => WorldInteractable;
    }

    /// <summary>An on-screen prompt that flashes when its action is performed.</summary>
    public class UIButtonPrompt
    {
        public UIButtonPrompt(InputAction action) => action.performed += OnActionPerformed;
        public int Flashes { get; private set; }
        [MethodImpl(MethodImplOptions.NoInlining)] private void OnActionPerformed(InputAction.CallbackContext context) => Flashes++;
    }

    public class OverlayManager
    {
        public static OverlayManager Instance { get; set; }
        public bool Open { get; set; }
        public Transform Selection { get; set; }
        public Transform Tabs { get; set; }
        public bool IsOpen() => Open;
        public Transform GetOverlaySelection() => Selection;
        public Transform GetOverlayTabsSelection() => Tabs;
    }

    public class TooltipManager
    {
        public static TooltipManager Instance { get; set; }
        private readonly RectTransform rectTransform;
        public TooltipManager(RectTransform rectTransform) => this.rectTransform = rectTransform;
        public bool Open { get; set; }
        public bool IsOpen() => Open;
    }
}
