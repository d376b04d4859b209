/*
 * Exercises Google sign-in and Drive sync end to end against an in-process GoogleServer, whose
 * address replaces GoogleDrive's static auth, token and API URLs in the constructor. Most tests
 * sign in once and build Pc helpers, each with its own entries and sync-state folder under a
 * temporary root, all sharing that one login. Pc.Edit saves entries and, once sync state exists,
 * refreshes its records through SyncMerge.Detect. Pc.Run sets the static device name before
 * syncing, so the order of Run calls decides which PC reads or writes. Server switches such as
 * FailUploads, PageSize and revoked or expired tokens drive the error paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GoogleStandIn;
using Xunit;

// GoogleDrive's URLs and device name are static, so these tests run one at a time in one class.
public sealed class GoogleSyncTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh server, client and
    /// temporary root.
    /// </summary>
    private readonly GoogleServer server = new GoogleServer();
    private readonly GoogleClient client = new GoogleClient { Id = "client-1", Secret = "secret" };
    /// <summary>
    /// The "N" Guid format gives 32 hex digits with no hyphens, so each instance's folder name is
    /// unique.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "dayledge-sync-" + Guid.NewGuid().ToString("N"));

    public GoogleSyncTests()
    {
        GoogleDrive.AuthUrl = server.Url + "/auth";
        GoogleDrive.TokenUrl = server.Url + "/token";
        GoogleDrive.ApiUrl = server.Url;
        // The browser follows the redirect back to SignIn's loopback listener, without blocking it.
        GoogleDrive.OpenBrowser = url => Task.Run(() => new HttpClient().GetAsync(url));
    }

    public void Dispose()
    {
        server.Dispose();
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    /// <summary>
    /// Blocks on the async sign-in; this only completes because OpenBrowser's request runs on its
    /// own task, letting the loopback listener receive the redirect.
    /// </summary>
    private GoogleLogin SignIn() => GoogleDrive.SignInAsync(client, CancellationToken.None).GetAwaiter().GetResult();

    // One PC's data folder, used as the window uses it.
    private sealed class Pc
    {
        internal readonly string Name;
        internal readonly EntryStore Entries;
        internal readonly SyncStore Sync;
        internal readonly GoogleDrive Drive;

        /// <summary>
        /// The login is saved and then read back, so the Drive is built from the refresh token that
        /// SyncStore persisted, not from the object passed in.
        /// </summary>
        internal Pc(string root, string name, GoogleClient client, GoogleLogin login)
        {
            Name = name;
            Entries = new EntryStore(Path.Combine(root, name, "entries.json"));
            Sync = new SyncStore(Path.Combine(root, name));
            Sync.SaveLogin(login);
            Drive = new GoogleDrive(client, Sync.LoadLogin().RefreshToken);
        }

        // Save, then EntriesChanged.
        internal void Edit(Func<List<Entry>, List<Entry>> change)
        {
            List<Entry> entries = change(Entries.Load());
            Entries.Save(entries);
            // Before the first sync there is no state, so the edit only reaches the entries file
            // and the first Run picks it up.
            if (!Sync.HasState) return;
            SyncState state = Sync.LoadState();
            // Detect compares the previous records with the new list and returns records keyed by
            // Id; its values become the stored records.
            state.Records = SyncMerge.Detect(state.Records, entries).Values.ToList();
            Sync.SaveState(state);
            // The pause keeps the Changed times of successive edits apart, so a later edit on
            // another PC compares as strictly newer.
            Thread.Sleep(20);
        }

        internal SyncResult Run()
        {
            // Device is static and shared by both PCs, so it is set on every run; it names the
            // device's Drive file, as the daybook-sync-PC-A.json check shows.
            GoogleDrive.Device = Name;
            return Drive.SyncAsync(Sync, CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Sorted so that assertions ignore the stored order.
        /// </summary>
        internal string[] Titles() => Entries.Load().Select(e => e.Title).OrderBy(t => t).ToArray();
    }

    /// <summary>
    /// Only Id, Title and Date carry over to the renamed entry; entries with any other title are
    /// returned as they are.
    /// </summary>
    private static Func<List<Entry>, List<Entry>> Retitle(string from, string to) =>
        list => list.Select(e => e.Title != from ? e : new Entry { Id = e.Id, Title = to, Date = e.Date }).ToList();

    [Fact]
    public void SignInGivesALoginWithTheAccount()
    {
        // The server reports this email; the account id it hands out is expected to be
        // "account-1".
        server.Email = "taro@example.com";
        GoogleLogin login = SignIn();
        Assert.Equal("account-1", login.AccountId);
        Assert.Equal("taro@example.com", login.Email);
        Assert.False(string.IsNullOrEmpty(login.RefreshToken));
    }

    [Fact]
    public void RefusedConsentEndsSignIn()
    {
        server.RefuseConsent = true;
        Assert.Throws<SyncException>(() => SignIn());
    }

    [Fact]
    public void TwoPcsShareAddsEditsAndDeletions()
    {
        // A page size of one makes the file listing span several pages once both PCs have
        // uploaded, so paging must be followed.
        server.PageSize = 1;
        GoogleLogin login = SignIn();
        Pc first = new Pc(root, "PC-A", client, login), second = new Pc(root, "PC-B", client, login);
        first.Edit(list => { list.Add(new Entry { Id = Guid.NewGuid(), Title = "会議", Date = DateTime.Today, IsEvent = true, Time = "10:00" }); return list; });
        Assert.True(first.Run().HistoryUploaded);
        SyncResult result = second.Run();
        Assert.True(result.ActiveChanged);
        Assert.Equal(new[] { "会議" }, second.Titles());
        Assert.Equal("10:00", second.Entries.Load()[0].Time);

        // The rename flows from PC-B to PC-A: PC-B's run uploads it, then PC-A's run merges it.
        second.Edit(Retitle("会議", "定例会議"));
        second.Run();
        first.Run();
        Assert.Equal(new[] { "定例会議" }, first.Titles());

        // Emptying the list makes Detect mark the record deleted, so the deletion travels to PC-B
        // instead of the entry coming back.
        first.Edit(list => new List<Entry>());
        first.Run();
        second.Run();
        Assert.Empty(second.Titles());
        Assert.Equal(new[] { "daybook-sync-PC-A.json", "daybook-sync-PC-B.json" }, server.FileNames().OrderBy(n => n));
        // Nothing new: nothing is sent again.
        Assert.False(second.Run().HistoryUploaded);
    }

    [Fact]
    public void TheNewestChangeWins()
    {
        GoogleLogin login = SignIn();
        Pc first = new Pc(root, "PC-A", client, login), second = new Pc(root, "PC-B", client, login);
        first.Edit(list => { list.Add(new Entry { Id = Guid.NewGuid(), Title = "下書き" }); return list; });
        first.Run();
        second.Run();
        first.Edit(Retitle("下書き", "古い変更"));
        second.Edit(Retitle("下書き", "新しい変更"));
        first.Run();
        second.Run();
        first.Run();
        Assert.Equal(new[] { "新しい変更" }, first.Titles());
        Assert.Equal(new[] { "新しい変更" }, second.Titles());
    }

    [Fact]
    public void AFailedUploadWritesNothingAndTheNewerEditStillWins()
    {
        GoogleLogin login = SignIn();
        Pc first = new Pc(root, "PC-A", client, login), second = new Pc(root, "PC-B", client, login);
        first.Edit(list => { list.Add(new Entry { Id = Guid.NewGuid(), Title = "v0" }); return list; });
        first.Run();
        second.Run();
        second.Edit(Retitle("v0", "B1"));
        second.Run();
        // Snapshots PC-A's entries and sync-state files so the failed run can be checked byte for
        // byte.
        string[] paths = { Path.Combine(root, "PC-A", "entries.json"), Path.Combine(root, "PC-A", "sync-state.json") };
        byte[][] before = paths.Select(File.ReadAllBytes).ToArray();
        server.FailUploads = true;
        Assert.Throws<SyncException>(() => first.Run());
        // The failed upload must leave both local files untouched.
        Assert.Equal(before, paths.Select(File.ReadAllBytes).ToArray());
        server.FailUploads = false;
        // With PC-A's state as it was before the failure, PC-B's later B2 edit still outranks
        // anything PC-A holds once uploads work again.
        second.Edit(Retitle("B1", "B2"));
        second.Run();
        first.Run();
        second.Run();
        Assert.Equal(new[] { "B2" }, first.Titles());
        Assert.Equal(new[] { "B2" }, second.Titles());
    }

    /// <summary>
    /// The three files are a version of 2, a live record with no Entry, and a file with no Records
    /// list; each must be rejected.
    /// </summary>
    [Theory]
    [InlineData("{\"Version\":2,\"Records\":[]}")]
    [InlineData("{\"Version\":1,\"Records\":[{\"Id\":\"7d7c3f52-3f51-4b8e-9a51-0f3c2b1d4a10\",\"Changed\":\"\\/Date(0)\\/\",\"Deleted\":false}]}")]
    [InlineData("{\"Version\":1}")]
    public void AnUnreadableDriveFileStopsTheSyncBeforeWriting(string file)
    {
        Pc pc = new Pc(root, "PC-A", client, SignIn());
        pc.Edit(list => { list.Add(new Entry { Id = Guid.NewGuid(), Title = "手元" }); return list; });
        // A file from another device makes the sync read it.
        server.PutFile("daybook-sync-PC-Z.json", Encoding.UTF8.GetBytes(file));
        SyncException error = Assert.Throws<SyncException>(() => pc.Run());
        Assert.False(error.LoginExpired);
        // The sync stops before saving state, uploading its own file or touching local entries.
        Assert.False(pc.Sync.HasState);
        Assert.Equal(new[] { "daybook-sync-PC-Z.json" }, server.FileNames());
        Assert.Equal(new[] { "手元" }, pc.Titles());
    }

    [Fact]
    public void ARevokedLoginIsReportedAsExpired()
    {
        Pc pc = new Pc(root, "PC-A", client, SignIn());
        // With the refresh token revoked, getting an access token fails and the error carries
        // LoginExpired.
        server.RevokeRefreshTokens();
        SyncException error = Assert.Throws<SyncException>(() => pc.Run());
        Assert.True(error.LoginExpired);
    }

    [Fact]
    public void A401IsRetriedOnceWithANewToken()
    {
        Pc pc = new Pc(root, "PC-A", client, SignIn());
        pc.Run();
        // The first run has obtained an access token; after expiring it, the next call draws one
        // 401, triggers exactly one refresh and is retried.
        int refreshes = server.Refreshes;
        server.ExpireAccessTokens();
        pc.Run();
        Assert.Equal(1, server.Unauthorized);
        Assert.Equal(refreshes + 1, server.Refreshes);
    }

    [Fact]
    public void DetectMarksNewEditedAndRemovedEntries()
    {
        Entry kept = new Entry { Id = Guid.NewGuid(), Title = "同じ" }, edited = new Entry { Id = Guid.NewGuid(), Title = "前" };
        Guid removed = Guid.NewGuid();
        // A fixed past UTC time, so any time Detect stamps now is later.
        DateTime old = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        List<SyncRecord> records = new List<SyncRecord>
        {
            new SyncRecord { Id = kept.Id, Changed = old, Entry = kept },
            new SyncRecord { Id = edited.Id, Changed = old, Entry = edited },
            new SyncRecord { Id = removed, Changed = old, Entry = new Entry { Id = removed, Title = "消す" } },
        };
        Entry added = new Entry { Id = Guid.NewGuid(), Title = "新規" };
        // Expected outcome: the unchanged entry keeps its old time, the edited one gets a new time
        // and the new entry, the missing one becomes deleted with a new time, and the new one
        // wraps the same instance.
        Dictionary<Guid, SyncRecord> result = SyncMerge.Detect(records, new List<Entry> { kept, new Entry { Id = edited.Id, Title = "後" }, added });
        Assert.Equal(old, result[kept.Id].Changed);
        Assert.True(result[edited.Id].Changed > old);
        Assert.Equal("後", result[edited.Id].Entry.Title);
        Assert.True(result[removed].Deleted && result[removed].Changed > old);
        Assert.Same(added, result[added.Id].Entry);
        Assert.True(SyncMerge.Valid(result.Values.ToList()));
    }
}
