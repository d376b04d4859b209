/*
 * Keeps the app's three settings and stores them as JSON in a settings file inside a given folder.
 * Load falls back to a fresh default object whenever the file is missing, unreadable or holds an
 * out-of-range taskbar mode. Save writes a uniquely named temporary file and then swaps it in.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

[DataContract]
internal sealed class AppSettings
{
    public const int TaskbarWhenMinimized = 0;
    public const int TaskbarAlways = 1;
    public const int TaskbarNever = 2;

    [DataMember]
    public int TaskbarMode;
    [DataMember]
    public bool KeepOnFullscreen;
    [DataMember]
    public bool QuitOnClose;

    public AppSettings()
    {
        TaskbarMode = TaskbarAlways;
    }

    public static string PathIn(string folder)
    {
        return Path.Combine(folder, "settings.json");
    }

    public static AppSettings Load(string folder)
    {
        try
        {
            using (FileStream stream = File.OpenRead(PathIn(folder)))
            {
                AppSettings value = (AppSettings)new DataContractJsonSerializer(typeof(AppSettings)).ReadObject(stream);
                // The serializer does not run the constructor, so a file without TaskbarMode gives
                // 0 (TaskbarWhenMinimized) rather than TaskbarAlways. A value such as 5 is
                // rejected, and the defaults come back.
                if (value != null && value.TaskbarMode >= TaskbarWhenMinimized && value.TaskbarMode <= TaskbarNever)
                    return value;
            }
        }
        catch (Exception) { }
        return new AppSettings();
    }

    // 半端な内容を残さないよう、別の名前のファイルに書いてから置き換える。
    public void Save(string folder)
    {
        Directory.CreateDirectory(folder);
        string path = PathIn(folder);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
                new DataContractJsonSerializer(typeof(AppSettings)).WriteObject(stream, this);
            // File.Replace needs an existing target, so the first save moves the file instead.
            // After either step the temp name is gone, and the finally block finds nothing to
            // delete.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    public AppSettings Copy()
    {
        return new AppSettings { TaskbarMode = TaskbarMode, KeepOnFullscreen = KeepOnFullscreen, QuitOnClose = QuitOnClose };
    }
}
