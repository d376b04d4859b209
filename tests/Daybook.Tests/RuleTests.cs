/*
 * Tests exercise the plug-in's pieces directly, mostly without frames. They cover Balance's
 * reading-by-reading accounting and its partial flag, Journal.Browse over a list of day files that
 * may be missing, broken or of another version, and ResourceLedger's catalog refresh and day start
 * against TestGame's stock. Each case sets its inputs by hand, so the numbers in the assertions
 * trace the rules step by step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using Xunit;
using static SuperFantasyKingdom.ResourceType;

namespace Daybook.Tests
{
    /// <summary>The rules the plug-in's jobs rest on.</summary>
    public sealed class RuleTests
    {
        [Fact]
        public void Balance_counts_each_rise_as_earned_and_each_fall_as_spent_and_a_lost_reading_as_a_gap()
        {
            var balance = new Balance();
            // A null first reading changes nothing, returns false, and does not count as a gap
            // because there was no reading before it.
            Assert.False(balance.Observe(null));
            Assert.True(balance.Observe(100));
            // A rise from 100 to 130 adds 30 to Earned and returns true.
            Assert.True(balance.Observe(130));
            // A repeated value returns false.
            Assert.False(balance.Observe(130));
            // A fall to int.MinValue spends 130 - int.MinValue, which is beyond int range. 130L
            // forces long arithmetic so it matches the long Spent.
            Assert.True(balance.Observe(int.MinValue));
            Assert.Equal((int.MinValue, 30L, 130L - int.MinValue, false), (balance.Now.Value, balance.Earned, balance.Spent, balance.ObservationGap));
            // A null after a real reading sets ObservationGap.
            balance.Observe(null);
            Assert.True(balance.ObservationGap);
        }

        [Theory]
        [InlineData(100, 150, 80, 30, false, false)]
        [InlineData(100, 150, 80, 20, false, true)]
        [InlineData(100, 150, 80, 30, true, true)]
        [InlineData(null, 150, 0, 0, false, true)]
        [InlineData(null, null, 0, 0, false, false)]
        public void Balance_is_partial_when_earned_less_spent_misses_the_change_or_a_reading_is_missing(
            int? dawn, int? now, long earned, long spent, bool gap, bool partial)
        {
            var balance = new Balance { Dawn = dawn, Now = now, Earned = earned, Spent = spent, ObservationGap = gap };
            Assert.Equal(partial, balance.IsPartial);
        }

        [Fact]
        public void Browse_skips_and_drops_unreadable_days_and_keeps_the_selection_when_none_is_left()
        {
            // A fresh folder under the temp path, deleted in the finally block.
            string folder = Path.Combine(Path.GetTempPath(), "daybook-browse-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // Day writes a file only when given JSON, so "missing" is listed but absent on
                // disk.
                string Day(string name, string json) { string path = Path.Combine(folder, name); if (json != null) File.WriteAllText(path, json); return path; }
                string Valid(int day) => $"{{\"Day\":{day},\"Rows\":[{{\"Key\":1,\"Value\":{{\"Dawn\":1,\"Now\":2,\"Earned\":1,\"Spent\":0}}}}],\"Version\":1}}";
                // The four pages are a missing file, unparsable text, a valid day 7, and a day 6
                // marked Version 2.
                string[] pages = { Day("missing", null), Day("broken", "{not json"), Day("b", Valid(7)), Day("c", Valid(6).Replace("\"Version\":1", "\"Version\":2")) };
                int index = -1;
                DayRecord selected = null;
                var errors = new List<Exception>();
                var journal = new Journal(folder, 1, 1, Guid.NewGuid());

                // Starting from index -1 with step 0, the missing and broken pages are dropped,
                // the selection lands on b (day 7), and one error reaches the callback.
                Assert.True(journal.Browse(ref pages, ref index, ref selected, 0, errors.Add));
                Assert.Equal(("b,c", 0, 7, 1), (string.Join(",", pages.Select(Path.GetFileName)), index, selected.Day, errors.Count));

                // Stepping to c hits Version 2, which is rejected with InvalidDataException and
                // dropped. No page is left that way, so index 0 and day 7 stay selected, and
                // Browse still returns true.
                Assert.True(journal.Browse(ref pages, ref index, ref selected, 1, errors.Add));
                Assert.Equal(("b", 0, 7), (string.Join(",", pages.Select(Path.GetFileName)), index, selected.Day));
                Assert.IsType<InvalidDataException>(errors.Last());
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void RefreshCatalog_parks_a_row_that_drops_out_and_restores_it_with_a_gap_when_it_returns()
        {
            using var game = new TestGame();
            game.Stock(Iron);
            // The building's array has 10 at Iron's index and 0 elsewhere.
            var storehouse = new BuildingCity(new int[(int)Iron + 1].Select((_, i) => i == (int)Iron ? 10 : 0).ToArray());
            CityManager.Instance.Buildings.Add(storehouse);
            game.Kingdom.AddResource(Iron, 8);
            var ledger = new ResourceLedger(game.Kingdom, game.Race);
            ledger.Read();
            ledger.BeginDay(1, null);
            game.Kingdom.AddResource(Iron, 4);
            // Iron reads 8 at dawn of day 1 and 12 after the +4.
            ledger.Read();

            CityManager.Instance.Buildings.Clear();
            // With the building gone, Iron leaves the entries but is kept in the snapshot's
            // Removed list with dawn 8, now 12 and its name.
            Assert.True(ledger.RefreshCatalog());
            Assert.DoesNotContain(ledger.Entries, e => e.Type == Iron);
            Balance parked = Assert.Single(ledger.Snapshot(1).Removed).Value;
            Assert.Equal((8, 12, "Iron"), (parked.Dawn, parked.Now, parked.Asset));

            // The -2 happens while Iron is parked, so the ledger never sees it.
            game.Kingdom.AddResource(Iron, -2);
            CityManager.Instance.Buildings.Add(storehouse);
            Assert.True(ledger.RefreshCatalog());
            Balance back = ledger.Entries.Single(e => e.Type == Iron).Balance;
            // On return Now reads the current 10, and ObservationGap marks the unseen change;
            // Removed is empty again.
            Assert.Equal((8, 10, true), (back.Dawn, back.Now, back.ObservationGap));
            Assert.Null(ledger.Snapshot(1).Removed);
        }

        [Fact]
        public void BeginDay_keeps_a_saved_row_only_for_the_same_day_and_an_unchanged_amount()
        {
            using var game = new TestGame();
            var ledger = new ResourceLedger(game.Kingdom, game.Race);
            ledger.Read();
            DayRecord Saved(int day) => new DayRecord
            {
                Day = day,
                Rows =
                {
                    [(int)Wood] = new Balance { Dawn = 60, Now = 100, Earned = 40, Asset = "Wood" },
                    [(int)Stone] = new Balance { Dawn = 20, Now = 45, Earned = 25, Asset = "Stone" },
                    [(int)Fish] = new Balance { Dawn = 3, Now = 3, Asset = "Fish" },
                },
            };
            Balance Row(ResourceType type) => ledger.Entries.Single(e => e.Type == type).Balance;

            // The saved record is for day 1 while day 2 begins, so it is ignored: wood starts
            // fresh at the current 100.
            ledger.BeginDay(2, Saved(1));
            Assert.Equal((100, 100), (Row(Wood).Dawn, Row(Wood).Now));
            Assert.Null(ledger.Snapshot(2).Removed);

            // Same day: wood's saved Now of 100 matches the stock, so dawn 60 and earned 40 carry
            // over. Stone's saved 45 differs from the current 50, so stone restarts at 50. Fish is
            // not stocked and goes to Removed.
            ledger.BeginDay(2, Saved(2));
            Assert.Equal((60, 100, 40L), (Row(Wood).Dawn, Row(Wood).Now, Row(Wood).Earned));
            Assert.Equal((50, 50, 0L), (Row(Stone).Dawn, Row(Stone).Now, Row(Stone).Earned));
            Assert.Equal((int)Fish, Assert.Single(ledger.Snapshot(2).Removed).Key);
        }
    }
}
