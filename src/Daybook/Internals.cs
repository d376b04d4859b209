/*
 * Holds the data and file helpers behind the ledger. Balance accumulates one resource's dawn
 * value, current value and earned and spent totals. DayRecord groups balances into the serialized
 * day record. Journal stores records as JSON per profile, race and run and pages through them,
 * validating every read and writing through a temporary file, so browsing skips files that fail to
 * parse or validate. LedgerTooltipLayout moves the game's tooltip off the ledger panel, and
 * LedgerEntry pairs a resource type with its icon, label and running Balance.
 */
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Daybook
{
    [DataContract]
    internal sealed class Balance
    {
        /// <summary>
        /// Dawn and Now are null while unknown.
        /// </summary>
        [DataMember] internal int? Dawn, Now;
        [DataMember] internal long Earned, Spent;
        [DataMember(EmitDefaultValue = false)] internal string Asset, Label, Group;
        [DataMember(EmitDefaultValue = false)] internal bool ObservationGap;
        internal bool HasSample => Dawn.HasValue || Now.HasValue || Earned != 0L || Spent != 0L;
        /// <summary>
        /// A balance is partial when it saw a gap, lacks either end, or Earned - Spent differs from
        /// Now - Dawn. For example, Dawn 100, Now 150, Earned 80 and Spent 30 is whole (50 both
        /// ways), while Spent 20 would be partial (60 vs 50).
        /// </summary>
        internal bool IsPartial => HasSample && (ObservationGap || !Dawn.HasValue || !Now.HasValue ||
            (long)Now.Value - Dawn.Value != Earned - Spent);
        /// <summary>
        /// A row with no stored asset name matches any asset.
        /// </summary>
        internal bool SameResource(string asset) => string.IsNullOrEmpty(Asset) || Asset == asset;
        internal bool Observe(int? amount)
        {
            if (Now == amount) return false;
            // Losing a value after having one records a gap, and the gap stays set on this
            // balance.
            if (Now.HasValue && !amount.HasValue) ObservationGap = true;
            if (Now.HasValue && amount.HasValue)
            {
                // The difference is computed in long so a swing between extreme int values cannot
                // overflow. For example, Now 100 and amount 70 give -30, which adds 30 to Spent.
                long difference = (long)amount.Value - Now.Value;
                if (difference > 0) Earned += difference; else Spent -= difference;
            }
            // Coming from null, the first amount only sets Now, and nothing counts as earned or
            // spent.
            Now = amount;
            return true;
        }
        /// <summary>
        /// Every field is a value type or a string, so the shallow clone shares nothing mutable
        /// with the original.
        /// </summary>
        internal Balance Copy() => (Balance)MemberwiseClone();
    }

    [DataContract]
    internal sealed class DayRecord
    {
        [DataMember] internal int Version = 1, Day;
        [DataMember] internal Dictionary<int, Balance> Rows = new Dictionary<int, Balance>();
        /// <summary>
        /// Removed is left out of the JSON while null. AllRows yields its rows after those in Rows.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] internal List<KeyValuePair<int, Balance>> Removed;
        internal IEnumerable<KeyValuePair<int, Balance>> AllRows()
        {
            foreach (KeyValuePair<int, Balance> row in Rows) yield return row;
            if (Removed != null) foreach (KeyValuePair<int, Balance> row in Removed) yield return row;
        }
    }

    internal sealed class Journal
    {
        private readonly string directory, current;
        private readonly DataContractJsonSerializer format = new DataContractJsonSerializer(typeof(DayRecord));
        internal Journal(string root, int profile, int race, Guid run)
        {
            directory = Path.Combine(root, profile.ToString(), race.ToString(), run.ToString("N"));
            // Padding the ticks to 19 digits makes ordinal name order match creation order. The
            // GUID keeps apart two journals opened in the same tick.
            current = Path.Combine(directory, $"day-{DateTime.UtcNow.Ticks:D19}-{Guid.NewGuid():N}.json");
        }
        internal void Save(DayRecord record) => Write(current, record);
        internal string[] Previous()
        {
            if (!Directory.Exists(directory)) return Array.Empty<string>();
            // Returns files newest first and leaves out this session's own file.
            return Directory.GetFiles(directory, "day-*.json").Where(path => path != current).OrderByDescending(path => path, StringComparer.Ordinal).ToArray();
        }
        internal bool Browse(ref string[] pages, ref int index, ref DayRecord selected, int target, Action<Exception> report)
        {
            // Browse walks from target in the direction of travel until a file reads, collecting
            // any that are missing or invalid. Those files are then removed from pages, and index
            // is found again by path. With pages A, B, C, index -1 and target 0, if A fails and B
            // reads, pages becomes B, C and index becomes 0.
            string selectedPath = index < 0 ? null : pages[index];
            int direction = target > index ? 1 : -1;
            HashSet<string> unreadable = null;
            bool found = false;
            while (target >= 0 && target < pages.Length)
            {
                string path = pages[target];
                DayRecord record = null;
                try { record = Read(path); }
                catch (Exception error) { report(error); }
                if (record != null)
                {
                    selected = record;
                    selectedPath = path;
                    found = true;
                    break;
                }
                (unreadable ?? (unreadable = new HashSet<string>())).Add(path);
                target += direction;
            }
            if (unreadable != null) pages = Array.FindAll(pages, path => !unreadable.Contains(path));
            index = selectedPath == null ? -1 : Array.IndexOf(pages, selectedPath);
            // Returns true when the selection moved or the list shrank. If nothing readable
            // remains in that direction, the earlier selection is kept.
            return found || unreadable != null;
        }
        internal static string Fingerprint(string json)
        {
            using (SHA256 hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(json))).Replace("-", "");
        }
        private string Checkpoint(string fingerprint) => Path.Combine(directory, $"save-{fingerprint}.json");
        internal void SaveCheckpoint(string fingerprint, DayRecord record) => Write(Checkpoint(fingerprint), record);
        internal DayRecord LoadCheckpoint(string fingerprint) => Read(Checkpoint(fingerprint));
        internal DayRecord Read(string path)
        {
            if (!File.Exists(path)) return null;
            using (FileStream stream = File.OpenRead(path))
            {
                DayRecord record = format.ReadObject(stream) as DayRecord;
                // A record that is not version 1, has no rows, or holds a null or negative balance
                // throws, and Browse then counts it as unreadable. A missing file returns null
                // instead of throwing.
                if (record == null || record.Version != 1 || record.Rows == null || record.Rows.Count == 0 ||
                    record.AllRows().Any(row => row.Value == null || row.Value.Earned < 0L || row.Value.Spent < 0L))
                    throw new InvalidDataException("Unrecognized Daybook record.");
                return record;
            }
        }
        private void Write(string path, DayRecord record)
        {
            Directory.CreateDirectory(directory);
            // The record goes to a unique temporary file, which is flushed to disk and only then
            // replaces or is moved onto the path. The path therefore holds either the whole old
            // record or the whole new one.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    format.WriteObject(stream, record);
                    stream.Flush(true);
                }
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    internal sealed class LedgerTooltipLayout
    {
        /// <summary>
        /// Identifies which manager the cached tip belongs to; a different instance makes the
        /// rectangle be fetched again.
        /// </summary>
        private TooltipManager owner;
        private RectTransform tip;
        private Vector3 original, shifted;
        private bool moved;
        private readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// Reads TooltipManager's private rectTransform field by reflection.
        /// </summary>
        private static readonly FieldInfo TipRect = AccessTools.Field(typeof(TooltipManager), "rectTransform");

        internal void Restore()
        {
            // The tooltip is put back only if it still sits where it was moved to. If the game has
            // placed it since, the new position is kept.
            if (moved && tip != null && tip.localPosition == shifted) tip.localPosition = original;
            moved = false;
        }

        internal void Place(RectTransform ledger, RectTransform viewport)
        {
            // Restoring first means the overlap test uses the tooltip's own position, not the
            // shifted one from before.
            Restore();
            if (ledger == null || viewport == null) return;
            TooltipManager tooltips = TooltipManager.Instance;
            if (tooltips == null || !tooltips.IsOpen()) return;
            if (owner != tooltips || tip == null) { owner = tooltips; tip = TipRect?.GetValue(tooltips) as RectTransform; }
            if (tip == null || !tip.gameObject.activeInHierarchy) return;
            // Both rectangles are expressed in viewport local space so they can be compared with
            // each other and with viewport.rect.
            Rect tipBounds = Bounds(tip, viewport), ledgerBounds = Bounds(ledger, viewport);
            if (!tipBounds.Overlaps(ledgerBounds)) return;
            // The gap is 4 ledger-local units, converted to viewport scale.
            float gap = 4f * Mathf.Abs(viewport.InverseTransformVector(ledger.TransformVector(Vector3.up)).y);
            Vector2 best = Vector2.zero;
            float distance = float.PositiveInfinity;
            void TryOffset(float x, float y)
            {
                Vector2 offset = new Vector2(x, y);
                Rect moved = new Rect(tipBounds.position + offset, tipBounds.size), view = viewport.rect;
                if (moved.xMin < view.xMin || moved.yMin < view.yMin || moved.xMax > view.xMax || moved.yMax > view.yMax)
                    return;
                // An offset is kept only if the shifted tip stays fully inside the viewport and
                // the move is shorter than the best found so far.
                if (offset.sqrMagnitude >= distance) return;
                best = offset; distance = offset.sqrMagnitude;
            }
            // Three candidates are tried: below the ledger, to its right and to its left. The
            // shortest that fits wins, and if none fits the tooltip stays where it is.
            TryOffset(0f, ledgerBounds.yMin - tipBounds.yMax - gap);
            TryOffset(ledgerBounds.xMax - tipBounds.xMin + gap, 0f);
            TryOffset(ledgerBounds.xMin - tipBounds.xMax - gap, 0f);
            if (best == Vector2.zero) return;
            original = tip.localPosition;
            // The offset is applied in world space. The resulting local position is stored so
            // Restore can tell whether the game has moved the tooltip since.
            tip.position += viewport.TransformVector(best);
            shifted = tip.localPosition;
            moved = true;
        }

        internal bool OverlapsVisible(RectTransform frame, RectTransform obstacle, RectTransform viewport)
            => obstacle != null && obstacle.gameObject.activeInHierarchy && Bounds(frame, viewport).Overlaps(Bounds(obstacle, viewport));

        private Rect Bounds(RectTransform target, RectTransform viewport)
        {
            // corners[0] and corners[2] are the bottom-left and top-right world corners. The array
            // is reused so no allocation happens per call.
            target.GetWorldCorners(corners);
            Vector3 min = viewport.InverseTransformPoint(corners[0]), max = viewport.InverseTransformPoint(corners[2]);
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }
    }

    internal sealed class LedgerEntry
    {
        internal readonly ResourceType Type;
        internal readonly ResourceData Data;
        internal readonly string Group, Asset;
        internal string Label;
        internal readonly Sprite Icon;
        internal Balance Balance = new Balance();
        internal LedgerEntry(ResourceType type, ResourceData data, string group, string label = null)
        {
            Type = type; Data = data; Group = group;
            Asset = data == null ? null : data.name;
            Icon = data == null ? null : data.icon;
            // The label comes from the explicit label first, then the resource's localized name
            // when it has a title. Failing both, it falls back to a name from the type, such as
            // "Resource 7" for a value the enum does not define.
            Label = label ?? (data != null && data.stringTitle != null ? data.GetName() : null);
            if (string.IsNullOrEmpty(Label))
                Label = type == ResourceType.SuperMetal ? "Super Metal" :
                    Enum.IsDefined(typeof(ResourceType), type) ? type.ToString() : $"Resource {(int)type}";
        }
    }
}
