/*
 * Keeps one row per stock type for the current day, each row holding a Balance with an opening
 * (Dawn) and a latest (Now) amount. RefreshCatalog rebuilds the row list from race, kingdom and
 * building data, and carries balances across by type and asset. Rows that drop out are parked in a
 * removed list and restored if they come back. Read and Changed push current amounts into the
 * rows, and Snapshot copies the rows and the removed list into a DayRecord. BeginDay starts a new
 * day and reuses a saved record only when it is for that same day.
 */
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using System.Collections.Generic;
using System.Linq;

namespace Daybook
{
    internal sealed class ResourceLedger
    {
        internal readonly ResourceManager Kingdom;
        internal readonly RaceManager Race;

        internal List<LedgerEntry> Entries { get; private set; } = new List<LedgerEntry>();
        /// <summary>
        /// Types reported through Changed that need a row even when no other source lists them;
        /// RefreshCatalog re-adds them every time, and nothing ever takes them out.
        /// </summary>
        private readonly HashSet<ResourceType> notified =
            new HashSet<ResourceType>();
        /// <summary>
        /// Rows that dropped out of the catalog, keyed by the int value of their type, so a
        /// returning row can recover its balance and Snapshot can save them; RememberRemoved keeps
        /// at most one per key and asset.
        /// </summary>
        private readonly List<KeyValuePair<int, Balance>> removed =
            new List<KeyValuePair<int, Balance>>();
        internal int HeaderCount { get; private set; }
        /// <summary>
        /// Incremented each time RefreshCatalog replaces Entries.
        /// </summary>
        internal int Revision { get; private set; }

        internal ResourceLedger(ResourceManager kingdom, RaceManager race)
        {
            Kingdom = kingdom;
            Race = race;
            // Entries starts empty here, so the first build carries no balances over and parks
            // nothing as removed.
            RefreshCatalog();
        }

        private static Balance CopyRow(LedgerEntry entry)
        {
            // The copy is stamped with the row's asset, label and group so it can still be matched
            // and labelled after the live row is gone.
            Balance copy = entry.Balance.Copy();
            copy.Asset = entry.Asset;
            copy.Label = entry.Label;
            copy.Group = entry.Group;
            return copy;
        }

        private void RememberRemoved(int key, Balance balance)
        {
            // An older copy with the same key and asset is dropped first, so the latest copy wins.
            removed.RemoveAll(pair => pair.Key == key && pair.Value.Asset == balance.Asset);
            removed.Add(new KeyValuePair<int, Balance>(key, balance));
        }

        // Rebuild the catalog of resource rows. Returns whether the layout changed.
        internal bool RefreshCatalog()
        {
            List<LedgerEntry> next = new List<LedgerEntry>();
            HashSet<ResourceType> seen =
                new HashSet<ResourceType>();

            void Add(ResourceType type, ResourceData data, string group,
                bool universal = false)
            {
                // Data whose type is 0 counts as no data; only universal types are then still
                // listed, under the requested type.
                if (data != null && data.type == 0) data = null;
                if (data == null && !universal) return;
                // The data's own type replaces the requested one, so the row is keyed by the type
                // the race actually stocks.
                if (data != null) type = data.type;
                // The seen set keeps one row per type and the first group wins: a type already
                // listed under Materials is skipped when it turns up again as food.
                if (type == 0 || !seen.Add(type)) return;
                LedgerEntry entry = new LedgerEntry(type, data, group, null);
                LedgerEntry old = Entries.Find(item => item.Type == type && item.Asset == entry.Asset);
                // The old Balance object is shared, not copied, so a refresh that keeps the row
                // loses no readings.
                if (old != null) entry.Balance = old.Balance;
                next.Add(entry);
            }

            // Adds a type found in storage, starting stock or notifications, grouped by its data's
            // isFood flag; types without race data are skipped.
            void AddRequired(ResourceType type)
            {
                if (seen.Contains(type)) return;
                ResourceData data = Race.GetResourceData(type);
                if (data != null)
                    Add(type, data, data.isFood ? "Food and supplies" : "Other stock");
            }

            List<ResourceData> materials = Race.GetMainResources();
            if (materials != null)
                foreach (ResourceData d in materials)
                    if (d != null) Add(d.type, d, "Materials");
            // Materials are always added first, so this count marks where they end and becomes
            // HeaderCount.
            int materialCount = next.Count;

            List<ResourceType> foods = Kingdom.GetFoods();
            if (foods != null)
                foreach (ResourceType t in foods)
                    Add(t, Race.GetResourceData(t), "Food and supplies");
            foreach (ResourceType t in new[]
            {
                ResourceType.Soup,
                ResourceType.Ashcanned
            }) Add(t, Race.GetResourceData(t), "Food and supplies");
            foreach (ResourceType t in new[]
            {
                ResourceType.Crowns,
                ResourceType.Faith
            }) Add(t, Race.GetResourceData(t), "Currency", true);
            foreach (ResourceType t in new[]
            {
                ResourceType.Souls,
                ResourceType.Gears,
                ResourceType.LevelTokens
            }) Add(t, Race.GetResourceData(t), "Progression", true);

            // Any building storage slot with positive capacity makes the type at that index
            // required; the index is cast straight to the resource type.
            List<BuildingCity> buildings = CityManager.Instance?.GetBuildings();
            if (buildings != null)
                foreach (BuildingCity building in buildings)
                    if (building?.GetStorage()?.GetStorageSpaces() is int[] spaces)
                        for (int i = 0; i < spaces.Length; i++)
                            if (spaces[i] > 0) AddRequired((ResourceType)i);
            // Only starting-stock keys outside the enum's named values are added here.
            if (Kingdom.GetStartingResourcesDictionary() is Dictionary<ResourceType, int> starting)
                foreach (ResourceType t in starting.Keys)
                    if (!System.Enum.IsDefined(typeof(ResourceType), t))
                        AddRequired(t);
            foreach (ResourceType t in notified) AddRequired(t);

            // A different count, a different order or any changed identity field counts as a
            // layout change; with none, Entries stays untouched.
            bool changed = HeaderCount != materialCount || Entries.Count != next.Count;
            for (int i = 0; !changed && i < next.Count; i++)
                changed = Entries[i].Type != next[i].Type
                    || Entries[i].Data != next[i].Data
                    || Entries[i].Asset != next[i].Asset
                    || Entries[i].Group != next[i].Group
                    || Entries[i].Label != next[i].Label
                    || Entries[i].Icon != next[i].Icon;
            if (!changed) return false;
            // Only rows that have had a reading and have no counterpart in the new list are parked
            // as removed copies.
            foreach (LedgerEntry old in Entries)
                if (old.Balance.Now.HasValue
                    && !next.Exists(entry => entry.Type == old.Type && entry.Asset == old.Asset))
                    RememberRemoved((int)old.Type, CopyRow(old));
            // A row that is new to the list takes over a matching parked balance, flagged with
            // ObservationGap and given the current amount, and that parked copy is dropped.
            foreach (LedgerEntry item in next)
                if (!Entries.Exists(entry => entry.Type == item.Type && entry.Asset == item.Asset)
                    && FindSaved(removed, item, next) is Balance match)
                {
                    item.Balance = match.Copy();
                    item.Balance.ObservationGap = true;
                    item.Balance.Now = Amount(item.Type);
                    removed.RemoveAll(pair => ReferenceEquals(pair.Value, match));
                }
            HeaderCount = materialCount;
            Entries = next;
            Revision++;
            return true;
        }

        /// <summary>
        /// The type is mapped through race data to the type actually stocked. The catalog is
        /// rebuilt only if that type's row has a different asset, or if there is no row yet and the
        /// type is not a named enum value. Only that row is then read, and the result is true if
        /// either the reading or the layout changed.
        /// </summary>
        internal bool Changed(ResourceType type)
        {
            ResourceData raced = Race.GetResourceData(type);
            ResourceType stock = raced != null && raced.type != 0
                ? raced.type : type;
            LedgerEntry existing = Entries.Find(entry => entry.Type == stock);
            bool changed = false;
            if (raced != null && raced.type != 0 && (existing != null
                    ? existing.Asset != raced.name
                    : !System.Enum.IsDefined(typeof(ResourceType), stock)))
            {
                notified.Add(type);
                changed = RefreshCatalog();
            }
            return Read(stock) || changed;
        }

        /// <summary>
        /// Match by type key and SameResource first. Failing that, match by asset alone, but only
        /// when that asset names exactly one catalog row and exactly one saved row. For example,
        /// two saved rows with the same asset under different keys give null.
        /// </summary>
        private static Balance FindSaved(
            List<KeyValuePair<int, Balance>> saved, LedgerEntry entry, List<LedgerEntry> catalog)
        {
            foreach (KeyValuePair<int, Balance> pair in saved)
                if (pair.Key == (int)entry.Type && pair.Value.SameResource(entry.Asset))
                    return pair.Value;
            if (string.IsNullOrEmpty(entry.Asset)
                || catalog.Count(e => e.Asset == entry.Asset) != 1) return null;
            Balance row = null;
            foreach (KeyValuePair<int, Balance> pair in saved)
                if (pair.Value.Asset == entry.Asset)
                {
                    if (row != null) return null;
                    row = pair.Value;
                }
            return row;
        }

        // the saved page rendered as rows
        internal List<LedgerEntry> HistoryRows(DayRecord record)
        {
            List<LedgerEntry> rows = new List<LedgerEntry>();
            List<KeyValuePair<int, Balance>> saved = record.AllRows().ToList();
            foreach (KeyValuePair<int, Balance> pair in saved)
            {
                ResourceType type =
                    (ResourceType)pair.Key;
                // Live rows are looked up by type and asset, then by asset through the same
                // FindSaved pairing. They only lend Data and fallback group and label; the balance
                // always comes from the record.
                LedgerEntry live = Entries.Find(e => e.Type == type && pair.Value.SameResource(e.Asset));
                if (live == null && !string.IsNullOrEmpty(pair.Value.Asset))
                    live = Entries.Find(e => e.Asset == pair.Value.Asset
                        && ReferenceEquals(FindSaved(saved, e, Entries), pair.Value));
                rows.Add(new LedgerEntry(type,
                    live?.Data,
                    pair.Value.Group ?? live?.Group ?? "Archived stock",
                    pair.Value.Label ?? live?.Label) { Balance = pair.Value });
            }
            return rows;
        }

        private int? Amount(ResourceType type)
        {
            // Faith reads as null rather than zero while no FaithManager instance exists.
            if (type == ResourceType.Faith && FaithManager.Instance == null)
                return null;
            return Kingdom.GetResourceAvailableAmount(type, true);
        }

        /// <summary>
        /// With no type given, every row is observed; |= does not short-circuit, so all rows update
        /// even after one reports a change.
        /// </summary>
        internal bool Read(ResourceType? changed = null)
        {
            bool material = false;
            foreach (LedgerEntry entry in Entries)
                if (!changed.HasValue || entry.Type == changed.Value)
                    material |= entry.Balance.Observe(Amount(entry.Type));
            return material;
        }

        internal DayRecord Snapshot(int day)
        {
            DayRecord record = new DayRecord { Day = day };
            foreach (LedgerEntry entry in Entries)
                record.Rows.Add((int)entry.Type, CopyRow(entry));
            if (removed.Count > 0)
                record.Removed = new List<KeyValuePair<int, Balance>>(removed);
            return record;
        }

        internal void BeginDay(int day, DayRecord saved)
        {
            // The removed list belongs to one day and is rebuilt below from the saved record.
            removed.Clear();
            List<KeyValuePair<int, Balance>> prior = saved != null && saved.Day == day
                ? saved.AllRows().ToList() : null;
            HashSet<Balance> retained = new HashSet<Balance>();
            foreach (LedgerEntry entry in Entries)
            {
                // The last reading becomes the new day's opening amount.
                int? opening = entry.Balance.Now;
                Balance kept = prior == null ? null : FindSaved(prior, entry, Entries);
                if (kept != null) retained.Add(kept);
                // A saved row is kept only if its last reading equals the current one. For
                // example, saved Now 40 with current 40 keeps the saved Dawn, while current 35
                // restarts the row with Dawn and Now both 35.
                entry.Balance = kept != null && opening.HasValue && opening == kept.Now
                    ? kept.Copy() : new Balance { Dawn = opening, Now = opening };
            }
            // Saved rows that no entry claimed go back to the removed list, so the next snapshot
            // still carries them.
            if (prior != null)
                foreach (KeyValuePair<int, Balance> pair in prior)
                    if (!retained.Contains(pair.Value))
                        RememberRemoved(pair.Key, pair.Value.Copy());
        }
    }
}
