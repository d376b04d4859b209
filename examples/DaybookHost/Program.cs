// Plays the host's part for the Daybook plug-in with the stand-ins: builds a scene and the game's
// managers, adds the plug-in, runs two days of stock changes, a save and a look at the saved day,
// then prints the HUD and the journal files. Usage: dotnet run -- <data folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Daybook;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using static SuperFantasyKingdom.ResourceType;

if (args.Length != 1) { Console.Error.WriteLine("usage: DaybookHost <data folder>"); return 2; }
Application.persistentDataPath = Path.GetFullPath(args[0]);

// The HUD: a canvas above the header, whose PanelResources holds an Image and a "Wood/Amount" Text.
var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
((RectTransform)canvas.transform).sizeDelta = new Vector2(1920, 1080);
GameObject Child(Transform parent, string name, params Type[] parts)
{
    var child = new GameObject(name, new[] { typeof(RectTransform) }.Concat(parts).ToArray());
    child.transform.SetParent(parent, false);
    return child;
}
var header = Child(canvas.transform, "Header", typeof(UIHeader));
var resources = Child(header.transform, "PanelResources", typeof(Image));
Child(Child(resources.transform, "Wood").transform, "Amount", typeof(Text));

// The game's managers and stock.
var kingdom = ResourceManager.Instance = new ResourceManager();
var race = RaceManager.Instance = new RaceManager { Race = Race.Humans };
ResourceData Data(ResourceType type, bool food = false) =>
    race.Data[type] = new ResourceData { type = type, name = type.ToString(), stringTitle = type.ToString(), isFood = food };
race.MainResources.AddRange(new[] { Data(Wood), Data(Stone), Data(Coin) });
Data(Berries, true);
kingdom.Foods.Add(Berries);
CityManager.Instance = new CityManager();
GameManager.Instance = new GameManager();
DaytimeManager.Instance = new DaytimeManager();
SettingsManager.Instance = new SettingsManager();
UIManager.Instance = new UIManager();
string run = Guid.NewGuid().ToString();
GameDataManager.Instance = new GameDataManager(run);
kingdom.AddResource(Wood, 120);
kingdom.AddResource(Stone, 40);
kingdom.AddResource(Berries, 50);
kingdom.SetCoins(300);

// BepInEx's part: the plug-in is a component on a GameObject.
new GameObject("BepInEx_Manager").AddComponent<DaybookPlugin>();
void Run(float seconds) { for (float t = 0; t < seconds; t += 0.25f) UnityHost.Frame(0.25f); }

DaytimeManager.Instance.StartMorning(1);
kingdom.AddResource(Wood, 35);      // the game's event path
kingdom.AddResource(Wood, -20);
kingdom.AddResource(Berries, -12);
kingdom.SetCoins(260);              // direct setters, seen through the plug-in's patches
kingdom.AddToCoins(15);
Run(3);
Show("Day 1, compact strip");

SaveManager.Save("slot1_game", $"{{\"runID\":\"{run}\",\"hash\":\"day-1-evening\"}}");
DaytimeManager.Instance.StartMorning(2);
kingdom.AddResource(Stone, 10);
kingdom.AddToCoins(-75);
Run(1);
CityManager.Instance.SetWorkerView(true);
Run(1);
Show("Day 2, worker view");
Keyboard.current.pageUpKey.Press();
Run(0.5f);
Show("Worker view after PgUp");
Keyboard.current.pageUpKey.Release();
CityManager.Instance.SetWorkerView(false);

DaytimeManager.Instance.StartMorning(3);
Run(1);
UnityHost.Quit();

// Journals go under Daybook/<profile + 1>/<race>/<run>.
string root = Path.Combine(Application.persistentDataPath, "Daybook");
string folder = Path.Combine(root, "1", ((int)race.Race).ToString(), Guid.Parse(run).ToString("N"));
Console.WriteLine("== Journal files");
foreach (string file in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal))
    Console.WriteLine($"  {Path.GetRelativePath(root, file)} ({new FileInfo(file).Length} bytes)");
return 0;

static void Show(string title)
{
    Console.WriteLine("== " + title);
    var panel = UnityEngine.Object.FindObjectOfType<DaybookPanel>();
    // One printed line per laid-out row: cells that share a top edge.
    foreach (var line in Texts(panel.transform).GroupBy(t => t.rectTransform.offsetMax.y))
        Console.WriteLine("  " + string.Join(" | ", line.Select(t =>
            t.transform.parent.name == "Daily changes" ? $"{t.name} {t.text}" : t.text)));
}

static IEnumerable<Text> Texts(Transform at) =>
    at.Cast<Transform>().Where(c => c.gameObject.activeSelf).SelectMany(c =>
        (c.GetComponent<Text>() is Text text ? new[] { text } : Array.Empty<Text>()).Concat(Texts(c)));
