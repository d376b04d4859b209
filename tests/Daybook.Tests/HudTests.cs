/*
 * Tests drive the Daybook panel under the game's resource panel through TestGame. Each test builds
 * a fresh game, starts the plug-in, dawns one or more days and changes stock. It then advances
 * frames in 0.25-second steps and reads panel children by slash path. The checks cover the net
 * strip against the ledger shown in the worker view, hiding and fading under game UI, moving the
 * tooltip, and paging saved days by keyboard or gamepad. Panel, Cell and Caption look up the live
 * DaybookPanel, so a test must start the plug-in and let a frame pass before reading them.
 */
using System.Linq;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using static Daybook.Tests.TestGame;
using static SuperFantasyKingdom.ResourceType;

namespace Daybook.Tests
{
    /// <summary>The HUD under the game's resource panel, and paging through saved days.</summary>
    public sealed class HudTests
    {
        /// <summary>
        /// Transform.Find returns null for a missing path, so a wrong path fails here on the
        /// dereference instead of reading as hidden.
        /// </summary>
        private static bool Shown(string path) => Panel.transform.Find(path).gameObject.activeSelf;
        /// <summary>
        /// ElementAt(1) takes the second direct child named "Net". The tests match it to the day's
        /// wood change, for example "+15" after AddResource(Wood, 15).
        /// </summary>
        private static string WoodNet => Panel.transform.Find("Daily ledger").Cast<Transform>()
            .Where(t => t.name == "Net").ElementAt(1).GetComponent<Text>().text;

        [Fact]
        public void Hud_attaches_under_PanelResources_with_a_net_strip_and_a_worker_view_ledger()
        {
            using var game = new TestGame();
            game.Start();
            game.Dawn(1);
            game.Kingdom.AddResource(Wood, 15);
            game.Kingdom.AddResource(Stone, -5);
            // One 0.25-second frame gives the panel a chance to read the stock before any cell is
            // checked.
            Frames(0.25f);
            // Assert.Same checks that the panel is a direct child of TestGame's PanelResources
            // transform.
            Assert.Same(game.Resources, Panel.transform.parent);
            // Net cells are signed against dawn: 100 wood plus 15 shows "+15", and 50 stone minus
            // 5 shows "-5".
            Assert.Equal(("+15", "-5"), (Cell("Daily changes/Net Wood").text, Cell("Daily changes/Net Stone").text));
            // Outside the worker view only the net strip is up; the ledger stays inactive.
            Assert.False(Shown("Daily ledger"));

            // Faith is first seen after dawn, so its row is partial.
            FaithManager.Instance = new FaithManager();
            FaithManager.Instance.SetFaith(3);
            CityManager.Instance.SetWorkerView(true);
            // 0.5 seconds is two frames, enough for the panel to see the new faith stock and the
            // worker view switch.
            Frames(0.5f);
            // The worker view swaps the two children: the ledger turns on and the net strip turns
            // off.
            Assert.True(Shown("Daily ledger") && !Shown("Daily changes"));
            // The star on "Faith*" is the label that the footnote row checked next explains.
            Assert.Equal(("Wood", "Faith*", "+15"), (Cell("Daily ledger/Wood").text, Cell("Daily ledger/Faith").text, WoodNet));
            Assert.True(Shown("Daily ledger/* Counts start at first observation and exclude gaps."));
        }

        /// <summary>
        /// The three cases are the overlay setting turned off, the pause menu's Open flag, and its
        /// Menu flag.
        /// </summary>
        [Theory]
        [InlineData("ShowOverlay off")]
        [InlineData("pause menu open")]
        [InlineData("in a menu")]
        public void Hud_hides_while_the_overlay_is_off_or_a_pause_menu_is_up(string cause)
        {
            using var game = new TestGame();
            // Binding the same section and key hands back the entry the plug-in bound at start, so
            // changing show.Value drives the plug-in's setting.
            var show = game.Start().Config.Bind("Display", "ShowOverlay", true);
            var pause = PauseMenuManger.Instance = new PauseMenuManger();
            game.Dawn(1);
            Frames(0.25f);
            // The panel is captured while it is active, because FindObjectOfType skips inactive
            // objects and Panel would be null once it hides.
            DaybookPanel panel = Panel;
            // For every cause, Set(true) makes the hiding condition hold and Set(false) clears it.
            void Set(bool on) { if (cause == "ShowOverlay off") show.Value = !on; else if (cause == "pause menu open") pause.Open = on; else pause.Menu = on; }
            Set(true);
            Frames(0.25f);
            Assert.False(panel.gameObject.activeSelf);
            Set(false);
            Frames(0.25f);
            Assert.True(panel.gameObject.activeSelf);
        }

        [Fact]
        public void Hud_fades_under_an_open_overlay_and_moves_the_tooltip_off_the_ledger()
        {
            using var game = new TestGame();
            // The tooltip is 100 by 40 at y -100, and the overlay root sits at y -200 on the same
            // canvas.
            RectTransform tip = Ui("Tooltip", game.Canvas), cover = Ui("Overlay", game.Canvas);
            tip.sizeDelta = new Vector2(100, 40);
            tip.localPosition = new Vector3(0, -100);
            cover.localPosition = new Vector3(0, -200);
            TooltipManager.Instance = new TooltipManager(tip) { Open = true };
            var overlays = OverlayManager.Instance = new OverlayManager { Selection = Ui("Selected", cover) };
            game.Start();
            game.Dawn(1);
            CityManager.Instance.SetWorkerView(true);
            Frames(0.25f);

            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 0 is
            // the lowest-left corner and index 2 the highest-right.
            var ledger = new Vector3[4];
            var moved = new Vector3[4];
            ((RectTransform)Panel.transform).GetWorldCorners(ledger);
            tip.GetWorldCorners(moved);
            // The tooltip must clear the ledger entirely, either to its right or below it, after
            // the panel moves it.
            Assert.True(moved[0].x > ledger[2].x || moved[2].y < ledger[0].y);
            Assert.Equal(1f, Panel.GetComponent<CanvasGroup>().alpha);

            overlays.Open = true;
            Frames(0.25f);
            // With the overlay open the panel's CanvasGroup alpha drops to 0.
            Assert.Equal(0f, Panel.GetComponent<CanvasGroup>().alpha);
            // The tooltip goes back to the local position it had before the panel moved it.
            Assert.Equal(new Vector3(0, -100), tip.localPosition);
        }

        /// <summary>
        /// Page holds the key across one frame so the panel sees the press, then releases it so the
        /// next Page counts as a new press.
        /// </summary>
        private static void Page(ButtonControl key) { key.Press(); Frames(0.25f); key.Release(); }

        [Fact]
        public void PgUp_and_PgDn_page_saved_days_in_the_worker_view_without_a_gamepad()
        {
            using var game = new TestGame();
            game.Start();
            // Day N adds N wood, so the nets expected below are +3, +2 and +1 for days 3, 2 and 1.
            for (int day = 1; day <= 3; day++) { game.Dawn(day); game.Kingdom.AddResource(Wood, day); }
            CityManager.Instance.SetWorkerView(true);
            Frames(0.25f);
            // On the live day only the older hint appears, because no newer page exists.
            Assert.Equal(("Day 3   PgUp Older", "+3"), (Caption, WoodNet));
            Page(Keyboard.current.pageUpKey);
            // "(1/2)" counts saved pages from the newest: day 2 is the first of two saved days, so
            // both hints show.
            Assert.Equal(("Saved Day 2 (1/2)   PgUp Older / PgDn Newer", "+2"), (Caption, WoodNet));
            Page(Keyboard.current.pageUpKey);
            // Day 1 is the oldest page, so the PgUp hint is dropped.
            Assert.Equal(("Saved Day 1 (2/2)   PgDn Newer", "+1"), (Caption, WoodNet));
            Page(Keyboard.current.pageDownKey);
            Assert.Equal("Saved Day 2 (1/2)   PgUp Older / PgDn Newer", Caption);

            // Leaving the worker view returns to the live day.
            CityManager.Instance.SetWorkerView(false);
            Frames(0.25f);
            CityManager.Instance.SetWorkerView(true);
            Frames(0.25f);
            // After the worker view is left and reopened, the caption is back on the live day 3,
            // not on saved day 2.
            Assert.Equal("Day 3   PgUp Older", Caption);
        }

        [Fact]
        public void With_a_gamepad_pause_and_speed_presses_page_while_WorkerMenu_is_held_instead_of_reaching_the_game()
        {
            using var game = new TestGame();
            var pad = new Gamepad();
            var actions = new InputActionAsset();
            InputActionMap map = actions.AddActionMap("Game");
            // Each action is bound to one pad button: WorkerMenu to west, PauseToggle to start and
            // ChangeGameSpeed to the right shoulder.
            map.AddAction("WorkerMenu").AddBinding("<Gamepad>/buttonWest", pad.buttonWest);
            map.AddAction("PauseToggle").AddBinding("<Gamepad>/start", pad.startButton);
            map.AddAction("ChangeGameSpeed").AddBinding("<Gamepad>/rightShoulder", pad.rightShoulder);
            actions.Enable();
            PlayerInput player = new GameObject("Player").AddComponent<PlayerInput>();
            player.actions = actions;
            var startGlyph = new Sprite();
            // GamepadInUse makes the panel show pad prompts in place of PgUp/PgDn text. Prompts
            // maps a binding path to the sprite drawn for it.
            GamepadManager.Instance = new GamepadManager { GamepadInUse = true, Player = player };
            GamepadManager.Instance.Prompts["<Gamepad>/start"] = startGlyph;
            var input = new GameInputManager(player);
            var prompt = new UIButtonPrompt(actions.FindAction("Game/PauseToggle"));
            game.Start();
            for (int day = 1; day <= 3; day++) { game.Dawn(day); game.Kingdom.AddResource(Wood, day); }
            CityManager.Instance.SetWorkerView(true);
            Frames(0.25f);

            pad.startButton.Press();
            // With WorkerMenu not held, start reaches the game: it pauses, and the pause prompt
            // flashes once.
            Assert.Equal((true, 1), (input.Paused, prompt.Flashes));
            pad.buttonWest.Press();
            Frames(0.25f);
            // With a gamepad the caption drops the keyboard hints, so it reads only "Day 3".
            Assert.Equal("Day 3", Caption);
            Assert.True(Shown("Daily ledger/Older") && !Shown("Daily ledger/Newer"));
            // The Older button shows the sprite registered for the start binding.
            Assert.Same(startGlyph, Panel.transform.Find("Daily ledger/Older/Button").GetComponent<Image>().sprite);

            pad.startButton.Press();
            Frames(0.25f);
            // While west is held, start pages back to saved day 2, and Paused and Flashes stay at
            // their earlier values.
            Assert.Equal(("Saved Day 2 (1/2)", true, 1), (Caption, input.Paused, prompt.Flashes));
            Assert.Equal("RB  Newer", Cell("Daily ledger/Newer/Newer").text);
            pad.rightShoulder.Press();
            Frames(0.25f);
            // The right shoulder pages forward to day 3 without changing game speed.
            Assert.Equal(("Day 3", 0), (Caption, input.SpeedChanges));

            pad.buttonWest.Release();
            pad.rightShoulder.Press();
            // Once west is released, the same button reaches the game and SpeedChanges becomes 1.
            Assert.Equal(1, input.SpeedChanges);
        }
    }
}
