/*
 * Tests run DaybookPlugin as the host would, with TestGame's managers in place. They start it,
 * dawn days, change stock through the game's resource calls, save, and read back the day files
 * written under TestGame.Folder. They cover the Harmony patches under one id and their removal
 * when the plug-in object is destroyed. They also cover the record written at dawn and when it is
 * rewritten, Earned and Spent built from each change, and the checkpoint a save leaves for a later
 * load. Frames advance in 0.25-second steps, so the timing checks count in those steps.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using SuperFantasyKingdom;
using UnityEngine;
using Xunit;
using static SuperFantasyKingdom.ResourceType;

namespace Daybook.Tests
{
    /// <summary>The plug-in as BepInEx and the game drive it: loading, dawn, stock changes and saves.</summary>
    public sealed class PluginTests
    {
        /// <summary>
        /// HasAnyPatches on this Harmony id tells whether the plug-in's patches are in place.
        /// </summary>
        private const string Patches = "sfk.daybook.checkpoints";

        [Fact]
        public void Loading_binds_patches_and_subscribes_and_destroying_flushes_and_undoes_it()
        {
            using var game = new TestGame();
            DaybookPlugin plugin = game.Start();
            // ShowOverlay is bound under Display and is true unless set otherwise.
            Assert.True(plugin.Config.TryGetEntry("Display", "ShowOverlay", out BepInEx.Configuration.ConfigEntry<bool> show) && show.Value);
            Assert.True(Harmony.HasAnyPatches(Patches));
            Assert.Contains("Daybook ready. Waiting for dawn.", game.Log.ToString());

            game.Dawn(1);
            game.Kingdom.AddResource(Wood, 1);
            TestGame.Frames(0.25f);
            game.Kingdom.AddResource(Wood, 4);
            // The last 4 wood comes after the final frame, so it can reach the file only through
            // the write made when the plug-in is destroyed.
            Object.Destroy(plugin.gameObject);
            TestGame.Frames(0.25f);

            // 100 + 1 + 4 = 105.
            Assert.Equal(105, game.Latest(Wood).Now);
            Assert.False(Harmony.HasAnyPatches(Patches));
            game.Dawn(2);
            // After destruction a new dawn adds no file, so only day 1's record remains.
            Assert.Single(game.Days());
        }

        [Fact]
        public void Dawn_opens_a_journal_written_at_most_every_two_seconds_and_on_save_init_and_quit()
        {
            using var game = new TestGame();
            game.Start();
            // Dawn writes the day's record at once, numbered with the day passed in, here 4.
            game.Dawn(4);
            DayRecord opening = Assert.Single(game.Days());
            Assert.Equal(4, opening.Day);
            // The record holds a row for each listed type, including types TestGame never stocks.
            Assert.Equal(new[] { Wood, Stone, Berries, Crowns, Faith, Souls, Gears, LevelTokens },
                opening.Rows.Keys.Select(k => (ResourceType)k));
            Balance wood = opening.Rows[(int)Wood];
            // At dawn Now equals Dawn and both flows are zero.
            Assert.Equal((100, 100, 0L, 0L), (wood.Dawn, wood.Now, wood.Earned, wood.Spent));

            game.Kingdom.AddResource(Wood, 7);
            // The first frame after a change writes it: 107.
            TestGame.Frames(0.25f);
            Assert.Equal(107, game.Latest(Wood).Now);
            game.Kingdom.AddResource(Wood, 3);
            // The next 3 wood waits: seven frames (1.75 s) after that write the file still shows
            // 107, and one more frame, at 2 s, writes 110.
            TestGame.Frames(1.75f);
            Assert.Equal(107, game.Latest(Wood).Now);
            TestGame.Frames(0.25f);
            Assert.Equal(110, game.Latest(Wood).Now);

            game.Kingdom.AddResource(Wood, 1);
            // The pre-save notice writes at once, with no frame needed: 111.
            GameManager.Instance.NotifyBeforeSave();
            Assert.Equal(111, game.Latest(Wood).Now);
            game.Kingdom.AddResource(Wood, -2);
            // InitGame also writes. Now is 111 - 2 = 109, Earned is 7 + 3 + 1 = 11, and Spent is
            // 2.
            GameManager.Instance.InitGame();
            Assert.Equal((100, 109, 11L, 2L), (game.Latest(Wood).Dawn, game.Latest(Wood).Now, game.Latest(Wood).Earned, game.Latest(Wood).Spent));

            game.Dawn(5);
            game.Kingdom.AddResource(Stone, 4);
            // Quit writes day 5's file; stone is 50 + 4 = 54.
            UnityHost.Quit();
            Assert.Equal(2, game.Days().Length);
            Assert.Equal((5, 54), (game.Days().Last().Day, game.Latest(Stone).Now));
        }

        [Fact]
        public void Stock_changes_reach_the_ledger_through_the_game_event_and_the_patched_setters()
        {
            using var game = new TestGame();
            game.Race.MainResources.Add(game.Stock(Coin));
            // The faith data is also stored under the Worship key of the race data.
            game.Race.Data[Worship] = game.Stock(Faith);
            FaithManager.Instance = new FaithManager();
            game.Start();
            game.Dawn(1);

            // Two changes between polls: only seeing each one gives both Earned and Spent.
            game.Kingdom.AddResource(Wood, -30);
            // Wood ends at 100 - 30 + 10 = 80, with 10 earned and 30 spent. Polling only the end
            // value would show just a drop of 20.
            game.Kingdom.AddResource(Wood, 10);
            game.Kingdom.SetCoins(40);
            // Coins go from 0 to 40 (40 earned), then down 15 (15 spent), ending at 25.
            game.Kingdom.AddToCoins(-15);
            FaithManager.Instance.SetFaith(9);
            // Faith set to 9 then 4 counts 9 earned and 5 spent.
            FaithManager.Instance.SetFaith(4);
            GameManager.Instance.NotifyBeforeSave();

            Assert.Equal((80, 10L, 30L), (game.Latest(Wood).Now, game.Latest(Wood).Earned, game.Latest(Wood).Spent));
            Assert.Equal((25, 40L, 15L), (game.Latest(Coin).Now, game.Latest(Coin).Earned, game.Latest(Coin).Spent));
            Assert.Equal((4, 9L, 5L), (game.Latest(Faith).Now, game.Latest(Faith).Earned, game.Latest(Faith).Spent));
        }

        [Fact]
        public void A_game_save_writes_a_checkpoint_that_loading_it_restores_as_the_baseline_at_the_same_dawn()
        {
            using var game = new TestGame();
            game.Start();
            game.Dawn(2);
            game.Kingdom.AddResource(Wood, 20);
            // Identity builds the save's JSON with the run id and a hash.
            string Identity(System.Guid run, string hash) => $"{{\"runID\":\"{run}\",\"hash\":\"{hash}\"}}";
            SaveManager.Save("slot1_game", Identity(game.Run, "h1"));
            SaveManager.Save("slot1_settings", Identity(game.Run, "h2"));
            // Of the three saves, only the game slot for this run counts. The settings slot and
            // the other run's slot leave no checkpoint.
            SaveManager.Save("slot2_game", Identity(System.Guid.NewGuid(), "h3"));
            // The checkpoint name is the uppercase hex SHA-256 of the save's hash string.
            string fingerprint = string.Concat(SHA256.HashData(Encoding.UTF8.GetBytes("h1")).Select(b => b.ToString("X2")));
            Assert.Equal(new[] { $"save-{fingerprint}.json" },
                Directory.GetFiles(game.Folder, "save-*").Select(Path.GetFileName));

            // Play on, then load the save: its stock is back and the same day dawns again.
            game.Kingdom.AddResource(Wood, 30);
            // The +30 and -30 after the save are churn that the load is expected to discard.
            game.Kingdom.AddResource(Wood, -30);
            GameDataManager.Instance.ReadSave(new GameData { hash = "h1" });
            GameDataManager.Instance.Load();
            game.Dawn(2);

            Balance wood = game.Latest(Wood);
            // The restored row is the state at save time: dawn 100, now 120, 20 earned, nothing
            // spent.
            Assert.Equal((100, 120, 20L, 0L), (wood.Dawn, wood.Now, wood.Earned, wood.Spent));
        }
    }
}
