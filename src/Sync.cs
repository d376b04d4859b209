/*
 * Keeps a per-entry change log so entries can be merged across PCs. SyncStore reads and writes the
 * login and the last sync state in the data folder. SyncMerge turns previous records plus the
 * current list into new records, folds in other records by latest Changed time, checks a record
 * list's shape and rebuilds the live list. Deletions stay as records without an Entry so they can
 * override older copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

// 1 件の予定・To Do の変更記録。削除も記録として残し、ほかの PC へ伝える。
[DataContract]
internal sealed class SyncRecord
{
    [DataMember]
    public Guid Id;
    [DataMember]
    public DateTime Changed;
    [DataMember]
    public bool Deleted;
    /// <summary>
    /// Deletion records leave the entry out of the JSON instead of writing null.
    /// </summary>
    [DataMember(EmitDefaultValue = false)]
    public Entry Entry;
}

// Drive に置く PC ごとのファイル daybook-sync-PC名.json の中身。
[DataContract]
internal sealed class SyncFile
{
    [DataMember]
    public int Version = 1;
    [DataMember]
    public List<SyncRecord> Records;
}

// この PC が最後に同期したときの記録。
[DataContract]
internal sealed class SyncState
{
    [DataMember]
    public List<SyncRecord> Records = new List<SyncRecord>();
}

internal sealed class SyncResult
{
    public bool ActiveChanged;
    public bool HistoryUploaded;
}

// データフォルダーにある連携情報（google-login.json）と同期の記録（sync-state.json）。
internal sealed class SyncStore
{
    private readonly string folder;

    public SyncStore(string folder)
    {
        this.folder = folder;
    }

    // 同じデータフォルダーの予定と To Do。
    public string EntriesPath
    {
        get { return Path.Combine(folder, "entries.json"); }
    }

    private string LoginPath
    {
        get { return Path.Combine(folder, "google-login.json"); }
    }

    private string StatePath
    {
        get { return Path.Combine(folder, "sync-state.json"); }
    }

    public bool HasState
    {
        get { return File.Exists(StatePath); }
    }

    public GoogleLogin LoadLogin()
    {
        return File.Exists(LoginPath) ? Json.Read<GoogleLogin>(File.ReadAllBytes(LoginPath)) : null;
    }

    public void SaveLogin(GoogleLogin login)
    {
        Json.Save(LoginPath, login);
    }

    public void DeleteLogin()
    {
        File.Delete(LoginPath);
    }

    public SyncState LoadState()
    {
        // Throws when the file is missing; HasState tells whether it exists.
        SyncState state = Json.Read<SyncState>(File.ReadAllBytes(StatePath));
        // The serializer builds objects without running field initializers, so a file with no
        // Records key leaves null here.
        if (state.Records == null) state.Records = new List<SyncRecord>();
        return state;
    }

    public void SaveState(SyncState state)
    {
        Json.Save(StatePath, state);
    }
}

internal static class SyncMerge
{
    // 前回の記録と今の一覧を比べる。新しい項目や変わった項目には今の時刻を付け、一覧から消えた項目は削除の記録にする。
    public static Dictionary<Guid, SyncRecord> Detect(List<SyncRecord> records, List<Entry> entries)
    {
        DateTime now = DateTime.UtcNow;
        Dictionary<Guid, SyncRecord> result = new Dictionary<Guid, SyncRecord>();
        // Earlier records are carried over as they are, so an unchanged entry keeps its old
        // Changed time and a newer change from elsewhere can win in Newest.
        foreach (SyncRecord record in records) result[record.Id] = record;
        foreach (Entry entry in entries)
        {
            SyncRecord known;
            // Example: an entry that is in the list but whose record says deleted gets a fresh
            // live record stamped now.
            if (!result.TryGetValue(entry.Id, out known) || known.Deleted || !Same(known.Entry, entry))
                result[entry.Id] = new SyncRecord { Id = entry.Id, Changed = now, Entry = entry };
        }
        HashSet<Guid> present = new HashSet<Guid>(entries.Select(entry => entry.Id));
        // Only records that are still live become deletions, so an older deletion record keeps its
        // first Changed time.
        foreach (SyncRecord record in records)
            if (!record.Deleted && !present.Contains(record.Id))
                result[record.Id] = new SyncRecord { Id = record.Id, Changed = now, Deleted = true };
        return result;
    }

    // 複数の PC で変わった項目は、新しい変更を残す。
    public static void Newest(Dictionary<Guid, SyncRecord> records, IEnumerable<SyncRecord> remote)
    {
        foreach (SyncRecord record in remote)
        {
            SyncRecord known;
            // On equal Changed times the local record stays; ties are not broken by content.
            if (!records.TryGetValue(record.Id, out known) || record.Changed > known.Changed)
                records[record.Id] = record;
        }
    }

    // 削除されていない項目の一覧。今の一覧と中身が違うときだけ changed になる。
    public static List<Entry> Active(Dictionary<Guid, SyncRecord> records, List<Entry> entries, out bool changed)
    {
        List<Entry> active = records.Values.Where(record => !record.Deleted).Select(record => record.Entry).ToList();
        Dictionary<Guid, Entry> current = entries.ToDictionary(entry => entry.Id);
        Entry same;
        // Entries are matched by Id, so the same entries in another order give changed false.
        // Duplicate Ids in entries make ToDictionary throw.
        changed = active.Count != current.Count || active.Any(entry => !current.TryGetValue(entry.Id, out same) || !Same(same, entry));
        return active;
    }

    // Id が重複せず、削除でない記録は同じ Id の項目を持つこと。
    public static bool Valid(List<SyncRecord> records)
    {
        if (records == null) return false;
        HashSet<Guid> ids = new HashSet<Guid>();
        foreach (SyncRecord record in records)
            if (record == null || record.Id == Guid.Empty || !ids.Add(record.Id) ||
                (!record.Deleted && (record.Entry == null || record.Entry.Id != record.Id)))
                return false;
        return true;
    }

    private static bool Same(Entry a, Entry b)
    {
        // A missing Entry on either side counts as different, so in Detect a record with a null
        // Entry is always replaced.
        return a != null && b != null && Json.Write(a).SequenceEqual(Json.Write(b));
    }
}
