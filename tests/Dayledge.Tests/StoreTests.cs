/*
 * Checks that EntryStore saves whole lists and reads them back, that corrupt entry JSON throws,
 * and that AppSettings falls back to its defaults for a missing, out-of-range or unparsable file
 * while keeping values it saved itself. Each test uses a fresh temporary folder, which Dispose
 * deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Xunit;

public sealed class StoreTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "dayledge-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    [Fact]
    public void EntriesAreSavedWholeAndLoadedBack()
    {
        var store = new EntryStore(Path.Combine(folder, "entries.json"));
        // Before any save the file is absent and Load returns an empty list.
        Assert.False(store.Exists);
        Assert.Empty(store.Load());
        var entry = new Entry { Id = Guid.NewGuid(), Title = "歯医者", Date = new DateTime(2026, 12, 18), Time = "09:30", EndTime = "10:00", IsEvent = true, Priority = Priority.High };
        store.Save(new List<Entry> { entry });
        // The second save replaces the whole file, so the loaded list holds both entries.
        store.Save(new List<Entry> { entry, new Entry { Id = Guid.NewGuid(), Title = "買い物", Priority = Priority.Low } });
        List<Entry> loaded = store.Load();
        Assert.Equal(new[] { "歯医者", "買い物" }, loaded.ConvertAll(e => e.Title));
        Assert.Equal(entry.Id, loaded[0].Id);
        Assert.Equal(entry.Date, loaded[0].Date);
        Assert.Equal("10:00", loaded[0].EndTime);
        Assert.Equal(Priority.Low, loaded[1].Priority);
        Assert.Null(loaded[1].Date);
        // Saving twice leaves exactly one file in the folder.
        Assert.Single(Directory.GetFiles(folder));
    }

    [Fact]
    public void AnUnreadableEntryFileThrows()
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "entries.json"), "[{\"Title\":");
        // Truncated JSON throws rather than yielding an empty list, unlike the settings below.
        Assert.Throws<SerializationException>(() => new EntryStore(Path.Combine(folder, "entries.json")).Load());
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{\"TaskbarMode\":3,\"QuitOnClose\":true}")]
    [InlineData("not json")]
    public void SettingsFallBackToTheDefaults(string file)
    {
        Directory.CreateDirectory(folder);
        // A null case writes no file at all.
        if (file != null) File.WriteAllText(AppSettings.PathIn(folder), file);
        AppSettings settings = AppSettings.Load(folder);
        // A TaskbarMode of 3 discards the whole file, so even its QuitOnClose of true is not kept.
        Assert.Equal(AppSettings.TaskbarAlways, settings.TaskbarMode);
        Assert.False(settings.QuitOnClose);
    }

    [Fact]
    public void SavedSettingsAreKept()
    {
        // The folder is not created first, so Save must create it.
        new AppSettings { TaskbarMode = AppSettings.TaskbarNever, KeepOnFullscreen = true }.Save(folder);
        AppSettings settings = AppSettings.Load(folder);
        Assert.Equal(AppSettings.TaskbarNever, settings.TaskbarMode);
        Assert.True(settings.KeepOnFullscreen);
    }
}
