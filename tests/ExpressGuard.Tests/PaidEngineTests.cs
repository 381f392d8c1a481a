using ExpressGuard.Core.Config;
using ExpressGuard.Core.Destinations;
using ExpressGuard.Core.Engine;
using Xunit;

namespace ExpressGuard.Tests;

/// <summary>
/// The paid paths of the engine (restore tests, off-site copies, their retention), reached through
/// the engine's own seams: EngineOptions.IsPaid and AlertService's paid, never the licence.
/// </summary>
public class PaidEngineTests
{
    /// <summary>
    /// Build it with StartAsync: Settings and Engine stay null until that has added the instance
    /// and loaded the settings.
    /// </summary>
    private sealed class Rig : IDisposable
    {
        public readonly DataFolder F = new();
        public AppSettings Settings = null!;
        public readonly RunStatus Status = new();
        /// <summary>
        /// Fixed UTC start. Tests step it forward to put jobs hours or days apart.
        /// </summary>
        public DateTime Now = new(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
        public BackupEngine Engine = null!;
        public string Feed => Path.Combine(F.Root, "feed.json");

        public static async Task<Rig> StartAsync()
        {
            var rig = new Rig();
            await rig.F.AddInstanceAsync();
            rig.Settings = SettingsStore.Load();
            rig.Settings.Plan.LocalFolder = rig.F.Dir("backups");
            rig.Settings.Plan.RestoreTestFolder = rig.F.Dir("scratch");
            // An empty channel list means alerts are only written to the feed file, stamped with
            // rig.Now.
            var alerts = new AlertService(rig.Settings.Alerts, rig.Status, () => true, [], rig.Feed, () => rig.Now);
            // UploadAttempts = 1 makes a failing destination fail on its first try. The fixed
            // passphrase is the one the encryption test hands to the decrypt command.
            rig.Engine = new BackupEngine(rig.Settings, rig.Status, new SqlHostFactory(), new DestinationFactory(), alerts, new EngineOptions
            {
                IsPaid = () => true, UtcNow = () => rig.Now, ManifestDir = rig.F.Dir("manifests"), StagingDir = rig.F.Dir("staging"),
                Passphrase = () => "off-site passphrase", UploadAttempts = 1,
            });
            return rig;
        }

        public async Task<JobResult> RunAsync(JobKind job, string database = "Accounts")
        {
            var inst = Settings.Instances[0];
            await using var host = new SqlHostFactory().Create(inst);
            var db = (await host.ListDatabasesAsync(default)).First(d => d.Name == database);
            return await Engine.RunJobAsync(inst, host, db, job, default);
        }

        public DbStatus Db => Status.For(Settings.Instances[0].Id, "Accounts");
        public void Dispose() => F.Dispose();
    }

    [Fact]
    public async Task A_restore_test_of_full_and_differential_passes_and_drops_its_scratch_database()
    {
        using var rig = await Rig.StartAsync();
        Assert.True((await rig.RunAsync(JobKind.Full)).Ok);
        // A differential taken six hours after the full. The restore test then uses both, and its
        // message names the _DIFF.dif file.
        rig.Now = rig.Now.AddHours(6);
        Assert.True((await rig.RunAsync(JobKind.Diff)).Ok);
        var r = await rig.RunAsync(JobKind.RestoreTest);
        Assert.True(r.Ok, r.Message);
        Assert.Contains("_DIFF.dif", r.Message);
        Assert.True(rig.Db.RestoreTestOk);
        Assert.Equal(rig.Now, rig.Db.LastRestoreTestUtc);
        // Passing leaves the restore test folder empty and no database with the scratch prefix on
        // the server.
        Assert.Empty(Directory.GetFiles(rig.Settings.Plan.RestoreTestFolder));
        await using var host = new SqlHostFactory().Create(rig.Settings.Instances[0]);
        Assert.DoesNotContain(await host.ListDatabasesAsync(default), d => d.Name.StartsWith(SqlHost.ScratchPrefix));
    }

    [Fact]
    public async Task A_restore_test_that_checkdb_fails_is_a_problem_with_an_alert()
    {
        using var rig = await Rig.StartAsync();
        // A row without its index entry: the backup copies the damage, DBCC CHECKDB finds it.
        File.AppendAllText(Path.Combine(rig.F.Root, "sql", "Accounts.mdf"), "row 65: orphan\n");
        // The full backup still succeeds, because the damage only shows when the restore test runs
        // DBCC CHECKDB.
        Assert.True((await rig.RunAsync(JobKind.Full)).Ok);
        var r = await rig.RunAsync(JobKind.RestoreTest);
        Assert.False(r.Ok);
        Assert.Contains("DBCC CHECKDB found errors", r.Message);
        Assert.False(rig.Db.RestoreTestOk);
        Assert.Contains(AlertService.ReadFeed(rig.Feed), a => a.Subject == "Restore test of Accounts failed");
        // The scratch folder is emptied on failure too.
        Assert.Empty(Directory.GetFiles(rig.Settings.Plan.RestoreTestFolder));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_verified_backup_is_copied_off_site_and_an_encrypted_copy_decrypts_to_it(bool encrypt)
    {
        using var rig = await Rig.StartAsync();
        var nas = rig.F.Dir("nas");
        rig.Settings.EncryptOffsite = encrypt;
        rig.Settings.Destinations.Add(new DestinationConfig { Name = "nas", Kind = DestinationKind.Folder, Location = nas });
        Assert.True((await rig.RunAsync(JobKind.Full)).Ok);

        var local = Directory.GetFiles(rig.Settings.Plan.LocalFolder, "*.bak", SearchOption.AllDirectories).Single();
        var copy = Directory.GetFiles(nas).Single();
        // RemoteName takes the encrypt flag, so the copy's expected name depends on whether it was
        // encrypted.
        Assert.Equal(BackupEngine.RemoteName(rig.Settings.Instances[0], local, encrypt), Path.GetFileName(copy));
        Assert.Equal(rig.Now, rig.Db.OffsiteCompleteUtc);
        Assert.Empty(Directory.GetFiles(rig.F.Dir("staging")));
        if (encrypt)
        {
            Environment.SetEnvironmentVariable("EG_TEST_PASS", "off-site passphrase");
            var restored = Path.Combine(rig.F.Root, "restored.bak");
            Assert.Equal(0, (await rig.F.RunAsync("decrypt", copy, restored, "--passphrase-env", "EG_TEST_PASS")).Code);
            copy = restored;
        }
        // Both cases must end byte for byte equal to the local .bak: the plain copy directly, the
        // encrypted one after decryption.
        Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(copy));
    }

    [Fact]
    public async Task Local_retention_keeps_a_file_until_every_active_destination_holds_it()
    {
        using var rig = await Rig.StartAsync();
        // With one day of retention and fulls three days apart, the first backup is already past
        // retention when the second runs.
        rig.Settings.Plan.KeepLocalDays = 1;
        var blocker = Path.Combine(rig.F.Root, "file");
        File.WriteAllText(blocker, "x");
        // This location lies under a regular file, so the folder cannot be created and every copy
        // to it fails.
        var broken = new DestinationConfig { Name = "broken", Kind = DestinationKind.Folder, Location = Path.Combine(blocker, "sub") };
        rig.Settings.Destinations.Add(new DestinationConfig { Name = "nas", Kind = DestinationKind.Folder, Location = rig.F.Dir("nas") });
        rig.Settings.Destinations.Add(broken);
        string Oldest() => Directory.GetFiles(rig.Settings.Plan.LocalFolder, "*.bak", SearchOption.AllDirectories).OrderBy(x => x).First();

        Assert.True((await rig.RunAsync(JobKind.Full)).Ok);
        var first = Oldest();
        // Two more fulls, three days apart. The first file stays the oldest, because the broken
        // destination never holds it.
        for (var i = 0; i < 2; i++) { rig.Now = rig.Now.AddDays(3); Assert.True((await rig.RunAsync(JobKind.Full)).Ok); }
        Assert.Equal(first, Oldest());
        Assert.Contains("broken", rig.Db.LastOffsiteError);
        Assert.Contains(AlertService.ReadFeed(rig.Feed), a => a.Subject == "Off-site copy to broken failed");

        // Once the destination points at a folder that can be written, the next full lets
        // retention delete the first file, and off-site is complete at this run's time.
        broken.Location = rig.F.Dir("mended");
        rig.Now = rig.Now.AddMinutes(1);
        Assert.True((await rig.RunAsync(JobKind.Full)).Ok);
        Assert.False(File.Exists(first));
        Assert.Equal(rig.Now, rig.Db.OffsiteCompleteUtc);
    }
}
