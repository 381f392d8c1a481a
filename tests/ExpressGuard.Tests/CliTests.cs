/*
 * Runs the CLI's commands through DataFolder.RunAsync and checks what comes back: the exit code,
 * standard output and standard error. Where a command saves something, the test reads it back
 * through SettingsStore.Load, CredentialStore or the files on disk. Each test makes its own
 * DataFolder and disposes it at the end. The tests expect exit 0 when a job is done, 2 when a
 * request is refused, and 3 when a destination test fails. Several tests set process-wide
 * environment variables and share the stores, and the assembly turns test parallelization off, so
 * these runs never overlap. The last test calls ExpressGuardEvents directly instead of going
 * through the CLI.
 */
using ExpressGuard.Core.Config;
using ExpressGuard.Core.Engine;
using ExpressGuard.Core.Notifications;
using Xunit;

namespace ExpressGuard.Tests;

/// <summary>The CLI's settings jobs, driven through CliApp.RunAsync as expressguard-cli runs them.</summary>
public class CliTests
{
    /// <summary>
    /// A data folder with nothing set up still answers status with exit 0, naming the free edition
    /// and saying that no instance exists yet.
    /// </summary>
    [Fact]
    public async Task Status_on_a_new_data_folder()
    {
        using var f = new DataFolder();
        var (code, output, _) = await f.RunAsync("status");
        Assert.Equal(0, code);
        Assert.Contains("free edition", output);
        Assert.Contains("No SQL Server instance is set up yet", output);
    }

    /// <summary>
    /// The first run passes a negative --keep-days and still succeeds, and plan show later prints
    /// it as keep 0 days. The second run mixes a valid --diff-hours 3 with an invalid --full-at
    /// 25:00. It ends with exit 2 and the interval stays at 6 h, so a refused command saves none of
    /// its options, not even the valid ones.
    /// </summary>
    [Fact]
    public async Task Plan_set_is_saved_and_a_bad_time_changes_nothing()
    {
        using var f = new DataFolder();
        Assert.Equal(0, (await f.RunAsync("plan", "set", "--full-at", "03:30", "--keep-days", "-2")).Code);
        var (code, _, error) = await f.RunAsync("plan", "set", "--diff-hours", "3", "--full-at", "25:00");
        Assert.Equal(2, code);
        Assert.Contains("--full-at must be HH:mm", error);
        var (_, show, _) = await f.RunAsync("plan", "show");
        Assert.Contains("full at 03:30; differential every 6 h", show);
        Assert.Contains("keep 0 days", show);
    }

    [Fact]
    public async Task Instance_add_list_remove_keeps_the_password_out_of_the_settings()
    {
        using var f = new DataFolder();
        // --databases " a , b ," is listed as a,b: the names are trimmed and the empty entry after
        // the last comma is dropped.
        var (code, output, _) = await f.RunAsync("instance", "add", "--server", "127.0.0.1,14330", "--sql-login", "sa", "--password-env", "EG_TEST_PW", "--databases", " a , b ,");
        Assert.Equal(0, code);
        // The new id is taken as the third piece of the output split at spaces and colons, so this
        // test depends on the wording of the CLI's confirmation.
        var id = output.Split(' ', ':')[2];
        Assert.Contains($"{id}  127.0.0.1,14330  SqlLogin  a,b", (await f.RunAsync("instance", "list")).Output);
        // The password must reach the credential store under sql:<id>, but it must never appear in
        // settings.json in the data folder.
        Assert.DoesNotContain(DataFolder.Password, File.ReadAllText(Path.Combine(f.Data, "settings.json")));
        Assert.Equal(DataFolder.Password, CredentialStore.TryGet("sql:" + id, out _));

        // Removing an unknown id is refused with exit 2. Removing the real one leaves the list
        // output completely empty and deletes the stored credential as well.
        Assert.Equal(2, (await f.RunAsync("instance", "remove", "nope")).Code);
        Assert.Equal(0, (await f.RunAsync("instance", "remove", id)).Code);
        Assert.Equal("", (await f.RunAsync("instance", "list")).Output);
        Assert.False(CredentialStore.Has("sql:" + id));
    }

    [Fact]
    public async Task Instance_add_needs_the_password_variable()
    {
        using var f = new DataFolder();
        // The test never sets EG_TEST_UNSET, so the add is refused with exit 2 and the loaded
        // settings hold no instance afterwards.
        var (code, _, error) = await f.RunAsync("instance", "add", "--server", "x", "--sql-login", "sa", "--password-env", "EG_TEST_UNSET");
        Assert.Equal(2, code);
        Assert.Contains("EG_TEST_UNSET is empty or not set", error);
        Assert.Empty(SettingsStore.Load().Instances);
    }

    [Fact]
    public async Task Folder_destination_add_list_test_remove()
    {
        using var f = new DataFolder();
        var target = f.Dir("nas");
        var (code, output, _) = await f.RunAsync("destination", "add", "--kind", "folder", "--name", "nas", "--location", target);
        Assert.Equal(0, code);
        var id = output.Split(' ', ':')[2];
        // A list row gives the id, name, kind, on state and location, separated by two spaces.
        Assert.Contains($"{id}  nas  Folder  on  {target}", (await f.RunAsync("destination", "list")).Output);
        // The destination test must print exactly "ok:" and the name, with nothing on standard
        // error, and it must leave no file in the target folder.
        Assert.Equal((0, "ok: nas" + Environment.NewLine, ""), await f.RunAsync("destination", "test", id));
        Assert.Empty(Directory.GetFiles(target));
        Assert.Equal(0, (await f.RunAsync("destination", "remove", id)).Code);
        Assert.Empty(SettingsStore.Load().Destinations);
    }

    [Fact]
    public async Task Destination_add_and_test_refuse_what_cannot_work()
    {
        using var f = new DataFolder();
        // Each refused add is checked only by its error text: an unknown kind, an sftp destination
        // without --secret-env, and a folder without --location.
        Assert.Contains("--kind must be", (await f.RunAsync("destination", "add", "--kind", "ftp")).Error);
        Assert.Contains("--secret-env <VAR> is required", (await f.RunAsync("destination", "add", "--kind", "sftp", "--host", "h", "--user", "u")).Error);
        Assert.Contains("needs --location", (await f.RunAsync("destination", "add", "--kind", "folder")).Error);
        // A folder under a file cannot be written: the test fails with exit 3.
        var blocker = Path.Combine(f.Root, "file");
        File.WriteAllText(blocker, "x");
        // Adding a folder under a file still succeeds, because its id is read from the output. The
        // problem appears only when the destination is tested, and the FAILED text arrives on
        // standard output, not on standard error.
        var id = (await f.RunAsync("destination", "add", "--kind", "folder", "--location", Path.Combine(blocker, "sub"))).Output.Split(' ', ':')[2];
        var (code, output, _) = await f.RunAsync("destination", "test", id);
        Assert.Equal(3, code);
        Assert.StartsWith("FAILED: Cannot write to", output);
    }

    [Fact]
    public async Task Encryption_on_stores_the_passphrase_and_off_keeps_it()
    {
        using var f = new DataFolder();
        // The first passphrase is refused with exit 2 and the longer one is accepted. EG_TEST_PASS
        // stays set in the process after this test ends.
        Environment.SetEnvironmentVariable("EG_TEST_PASS", "short");
        Assert.Equal(2, (await f.RunAsync("encryption", "on", "--passphrase-env", "EG_TEST_PASS")).Code);
        Environment.SetEnvironmentVariable("EG_TEST_PASS", "a long passphrase");
        Assert.Equal(0, (await f.RunAsync("encryption", "on", "--passphrase-env", "EG_TEST_PASS")).Code);
        Assert.True(SettingsStore.Load().EncryptOffsite);
        // Turning encryption off clears EncryptOffsite but keeps the passphrase under the
        // encryption credential, as the last assertion checks.
        Assert.Equal(0, (await f.RunAsync("encryption", "off")).Code);
        Assert.False(SettingsStore.Load().EncryptOffsite);
        Assert.Equal("a long passphrase", CredentialStore.TryGet("encryption", out _));
    }

    [Fact]
    public async Task Decrypt_gives_back_the_original_and_refuses_a_wrong_passphrase_or_a_changed_byte()
    {
        using var f = new DataFolder();
        // The file is 3 MiB plus 17 bytes, 3,145,745 in all, filled from a Random seeded with 7 so
        // that every run encrypts the same data.
        var original = new byte[3 * 1024 * 1024 + 17];
        new Random(7).NextBytes(original);
        var plain = Path.Combine(f.Root, "db.bak");
        var sealedFile = Path.Combine(f.Root, "db.bak.egz");
        File.WriteAllBytes(plain, original);
        // Encrypt is called directly to make the sealed file; only decryption goes through the
        // CLI.
        BackupCrypto.Encrypt(plain, sealedFile, "right passphrase");
        Environment.SetEnvironmentVariable("EG_TEST_PASS", "right passphrase");

        var restored = Path.Combine(f.Root, "out.bak");
        Assert.Equal(0, (await f.RunAsync("decrypt", sealedFile, restored, "--passphrase-env", "EG_TEST_PASS")).Code);
        Assert.Equal(original, File.ReadAllBytes(restored));

        Environment.SetEnvironmentVariable("EG_TEST_PASS", "wrong passphrase");
        // A wrong passphrase gives exit 2 and must not leave an output file behind.
        var (code, _, error) = await f.RunAsync("decrypt", sealedFile, Path.Combine(f.Root, "wrong.bak"), "--passphrase-env", "EG_TEST_PASS");
        Assert.Equal(2, code);
        Assert.Contains("Wrong passphrase", error);
        Assert.False(File.Exists(Path.Combine(f.Root, "wrong.bak")));

        // A cancelled token stops either direction.
        Assert.ThrowsAny<OperationCanceledException>(() => BackupCrypto.Encrypt(plain, Path.Combine(f.Root, "cancelled.egz"), "right passphrase", new CancellationToken(true)));
        // ThrowsAny also accepts subclasses of OperationCanceledException, such as
        // TaskCanceledException. A cancelled decrypt must not leave an output file either.
        Assert.ThrowsAny<OperationCanceledException>(() => BackupCrypto.Decrypt(sealedFile, Path.Combine(f.Root, "cancelled.bak"), "right passphrase", new CancellationToken(true)));
        Assert.False(File.Exists(Path.Combine(f.Root, "cancelled.bak")));

        var bytes = File.ReadAllBytes(sealedFile);
        // This flips the lowest bit of the middle byte, and the change is written back so that the
        // CLI reads the altered copy.
        bytes[bytes.Length / 2] ^= 1;
        File.WriteAllBytes(sealedFile, bytes);
        // The right passphrase is set again so that the failure below comes from the changed byte
        // alone.
        Environment.SetEnvironmentVariable("EG_TEST_PASS", "right passphrase");
        Assert.Contains("damaged or has been changed", (await f.RunAsync("decrypt", sealedFile, Path.Combine(f.Root, "changed.bak"), "--passphrase-env", "EG_TEST_PASS")).Error);
        // A file cut after a whole chunk lacks its last chunk.
        File.WriteAllBytes(sealedFile, bytes.Take(28 + 1024 * 1024 + 32).ToArray());
        Assert.Contains("Cannot decrypt", (await f.RunAsync("decrypt", sealedFile, Path.Combine(f.Root, "cut.bak"), "--passphrase-env", "EG_TEST_PASS")).Error);
    }

    [Fact]
    public async Task License_is_the_free_edition_and_every_attempt_is_refused()
    {
        using var f = new DataFolder();
        // Only the free edition exists: status says so, and every trial, activation, import and
        // restore-test request ends with exit 2.
        Assert.Contains("Free edition: one database", (await f.RunAsync("license", "status")).Output);
        // "not-an-email" gives exactly this error with no output. A well-formed address is refused
        // instead, with a message that mentions the licence server.
        Assert.Equal((2, "", "Enter a valid e-mail address." + Environment.NewLine), await f.RunAsync("license", "trial", "not-an-email"));
        var (code, _, error) = await f.RunAsync("license", "trial", "a@b.c");
        Assert.Equal(2, code);
        Assert.Contains("licence server", error);
        // A key made of a single space counts as no key at all.
        Assert.Contains("Enter the licence key", (await f.RunAsync("license", "activate", " ", "a@b.c")).Error);
        Assert.Equal(2, (await f.RunAsync("license", "activate", "KEY-1", "a@b.c")).Code);
        Assert.Equal(2, (await f.RunAsync("license", "import", Path.Combine(f.Root, "none.lic"))).Code);
        Assert.Equal(2, (await f.RunAsync("restore-test")).Code);
    }

    /// <summary>
    /// Each alert-key prefix the engine uses must give its catalogued event id, whether one, two or
    /// three parts follow the prefix, and Find must know that id.
    /// </summary>
    [Theory]
    [InlineData("instance:1a2b", "instance.unreachable")]
    [InlineData("missed:1a2b:Sales", "backup.missed")]
    [InlineData("offsite:1a2b:Sales:9f", "offsite.failed")]
    [InlineData("restoretest:1a2b:Sales", "restoretest.failed")]
    [InlineData("backup:1a2b:Sales", "backup.failed")]
    public void Every_engine_alert_key_maps_to_a_catalogued_event(string key, string id)
    {
        Assert.Equal(id, ExpressGuardEvents.IdForKey(key));
        Assert.NotNull(ExpressGuardEvents.Find(id));
    }
}
