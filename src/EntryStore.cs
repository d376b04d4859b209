/*
 * Reads and writes the whole entry list as one JSON file at the path given to the constructor. It
 * also derives the data folder and the side-setting file from that path.
 */
using System.Collections.Generic;
using System.IO;

// 予定と To Do を 1 つの JSON ファイル（entries.json）に丸ごと保存する。
internal sealed class EntryStore
{
    private readonly string path;

    public EntryStore(string path)
    {
        this.path = path;
    }

    public string FolderPath
    {
        get { return Path.GetDirectoryName(path); }
    }

    // タスクバー表示を左右どちらに置くか（"Left" か "Right"）。
    public string MiniSidePath
    {
        get { return Path.Combine(FolderPath, "mini-side.txt"); }
    }

    public bool Exists
    {
        get { return File.Exists(path); }
    }

    // ファイルがなければ空の一覧。読めないファイルは例外になる。
    public List<Entry> Load()
    {
        if (!File.Exists(path)) return new List<Entry>();
        // A file that holds JSON null reads back as null, and that is also turned into an empty
        // list.
        return Json.Read<List<Entry>>(File.ReadAllBytes(path)) ?? new List<Entry>();
    }

    public void Save(List<Entry> entries)
    {
        Json.Save(path, entries);
    }
}
