/*
 * Drives the credential and network-scan pages through bUnit, then checks what landed in
 * CredentialStore, the scan repository and the rendered markup. Each test builds its own
 * ScanFixture, so stored credentials and saved scans never carry over between tests. The UI
 * helpers find inputs by their position in the card and buttons by their exact text, so reordering
 * the form or relabelling a button breaks these tests. The first two tests need the share at
 * \\localhost\share to accept the shareuser login, while the credential-store test works on the
 * database alone.
 */
using System.Security;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using SysAdminTools.Core.Data;
using SysAdminTools.Core.Scanning;
using SysAdminTools.Modules.FolderSize.Pages;
using SysAdminTools.Modules.FolderSize.Services;

namespace SysAdminTools.Modules.FolderSize.Tests;

/// <summary>The network storage scan and share credentials against the Samba stand-in
/// (stubs/samba/samba.sh start: \\localhost\share, SAT\shareuser), then the credential store's rules.</summary>
public sealed class NetworkScanTests
{
    /// <summary>
    /// The Test step and the network scan both expect this to be the share account's real password.
    /// </summary>
    private const string Password = "Share-Pass-1";

    [Fact]
    public async Task Share_credentials_are_saved_listed_edited_tested_and_deleted()
    {
        using var f = new ScanFixture();
        var page = f.Ui.Render<CredentialsPage>();
        // Input positions follow the form as the values typed below show: 0 server, 1 domain, 2
        // username, 3 password.
        void Type(int input, string value) => page.FindAll(".card input")[input].Input(value);
        // Single throws when no button or more than one button carries this text, so a renamed
        // button fails here instead of clicking the wrong one.
        void Press(string button) => page.FindAll(".form-actions button").Single(b => b.TextContent == button).Click();

        // The password is left empty first, so Save must be refused with a validation message
        // before anything is stored.
        Type(0, "LOCALHOST");
        Type(2, "shareuser");
        Press("Save");
        Assert.Equal("Password is required.", page.Find(".form-error").TextContent);
        Type(1, "SAT");
        Type(3, Password);
        Press("Save");
        // The status echoes the server as typed, while the table shows the stored key in lower
        // case.
        page.WaitForAssertion(() => Assert.Equal("Saved credential for 'LOCALHOST'.", page.Find(".form-status").TextContent));
        Assert.Equal("localhost SAT shareuser", string.Join(" ", page.FindAll("tbody td").Take(3).Select(td => td.TextContent)));

        // The secondary button on the row opens it for editing, which turns the Save action into
        // Update.
        page.Find("tbody button.btn-secondary").Click();
        // The domain moves into the username and the domain field is cleared, yet the resolved
        // full username must come out the same. The password is not typed again, and the resolved
        // password must still match.
        Type(2, "SAT\\shareuser");
        Type(1, "");
        Press("Update");
        page.WaitForAssertion(() => Assert.Equal("Saved credential for 'localhost'.", page.Find(".form-status").TextContent));
        var store = f.Scope.ServiceProvider.GetRequiredService<CredentialStore>();
        var resolved = (await store.ResolveAsync("localhost"))!;
        Assert.Equal(("SAT\\shareuser", Password), (resolved.FullUsername, resolved.Password));
        // The stored column must not hold the plain password.
        Assert.NotEqual(Password, (await store.FindByServerAsync("localhost"))!.EncryptedPasswordBase64);

        page.Find("tbody button.btn-secondary").Click();
        // This connects to the live share, so the wait is longer to cover the network round trip.
        Press("Test");
        page.WaitForAssertion(() => Assert.Equal(@"Connected to \\localhost successfully.", page.Find(".form-status").TextContent), TimeSpan.FromSeconds(10));
        // A wrong password must surface as an error whose text starts with the failure kind.
        Type(3, "Wrong-Pass-9");
        Press("Test");
        page.WaitForAssertion(() => Assert.StartsWith("BadCredentials: ", page.Find(".form-error").TextContent), TimeSpan.FromSeconds(10));

        // Deleting the only row leaves the empty-table message.
        page.Find("tbody button.btn-danger").Click();
        page.WaitForAssertion(() => Assert.Equal("No stored credentials.", page.Find("tbody td.empty").TextContent));
    }

    [Fact]
    public async Task Network_scan_connects_with_the_stored_credential_and_lands_in_the_network_history()
    {
        using var f = new ScanFixture();
        // The credential is seeded straight into the store, so the scan page can connect without
        // going through the credentials form.
        await f.Scope.ServiceProvider.GetRequiredService<CredentialStore>().UpsertAsync("localhost", "SAT", "shareuser", Password);
        var page = f.Ui.Render<NetworkScanPage>();
        // A local folder path is rejected because the network page accepts only UNC paths.
        page.Find("input.root-path").Input(f.Tree);
        page.Find("button.btn-primary").Click();
        Assert.Equal(@"Enter a UNC path such as \\server\share.", page.Find(".form-error").TextContent);

        page.Find("input.root-path").Input(@"\\localhost\share");
        page.Find("button.btn-primary").Click();
        // Starting a scan navigates to a URI that ends in the scan's 36-character GUID, which is
        // cut off here to wait for that scan.
        var scan = await f.FinishedAsync(Guid.Parse(f.Ui.Services.GetRequiredService<NavigationManager>().Uri[^36..]));
        Assert.True(scan.Options.UseStoredCredentials);
        // The counts and the byte total are pinned to the share's fixed contents.
        Assert.Equal((ScanState.Completed, 4L, 1L, 11L + 25 + 4096 + 20), (scan.State, scan.FilesScanned, scan.FoldersScanned, scan.BytesScanned));
        Assert.Empty(scan.Skipped);

        // A second scan with the same options gives the diff two comparable snapshots.
        var again = await f.ScanAsync(scan.Options);
        var network = f.Ui.Render<NetworkHistoryPage>();
        network.WaitForAssertion(() => Assert.Equal(2, network.FindAll(".history-table tbody tr").Count));
        // Network scans must not show up in the local history.
        var other = f.Ui.Render<LocalHistoryPage>();
        other.WaitForAssertion(() => Assert.Contains("No saved scans yet.", other.Markup));
        var diff = f.Ui.Render<DiffPage>(p => p.Add(d => d.A, scan.Id).Add(d => d.B, again.Id));
        // Tab index 5 is the Unchanged tab, and both scans read the same share, so two rows come
        // out unchanged.
        diff.WaitForAssertion(() => Assert.Equal("Unchanged 2", diff.FindAll("nav.tabs .tab")[5].TextContent));
    }

    [Fact]
    public async Task Network_scan_without_a_stored_credential_fails_clearly_and_is_saved()
    {
        using var f = new ScanFixture();
        // The host is under the reserved .invalid name and has no stored credential, so the scan
        // must end as Failed.
        var scan = await f.ScanAsync(new FolderScanOptions(@"\\nocreds.invalid\share", UseStoredCredentials: true));

        Assert.Equal(ScanState.Failed, scan.State);
        // The message names the server key without the share part.
        Assert.StartsWith("No stored credential for 'nocreds.invalid'.", scan.FailureMessage);
        // The failure message is persisted, not only kept in memory.
        Assert.Equal(scan.FailureMessage, (await f.Repository.GetMetaAsync(scan.Id))!.FailureMessage);
    }

    [Fact]
    public async Task Credential_store_keeps_one_row_per_server_case_insensitively_and_refuses_foreign_ciphertext()
    {
        using var f = new ScanFixture();
        var store = f.Scope.ServiceProvider.GetRequiredService<CredentialStore>();
        await store.UpsertAsync("FileSrv", null, "alice", "one");
        // The second upsert differs in the server's case and pads the domain and username with
        // spaces. It must overwrite the first row, leaving trimmed values and a lower-case key.
        await store.UpsertAsync("filesrv", " CORP ", " bob ", "two");

        var row = Assert.Single(await store.ListAsync());
        Assert.Equal(("filesrv", "CORP", "bob"), (row.ServerKey, row.Domain, row.Username));
        // An upper-case lookup still finds the row, and FullUsername joins the domain and username
        // with a backslash.
        Assert.Equal(@"CORP\bob two", (await store.ResolveAsync("FILESRV")) is { } r ? $"{r.FullUsername} {r.Password}" : null);

        // The row's ciphertext is replaced with 48 bytes the store never produced, then saved
        // through the same scope's context.
        row.EncryptedPasswordBase64 = Convert.ToBase64String(new byte[48]);
        await f.Scope.ServiceProvider.GetRequiredService<AppDbContext>().SaveChangesAsync();
        var error = await Assert.ThrowsAsync<SecurityException>(() => store.ResolveAsync("filesrv"));
        // The error names the machine, which tells the reader the ciphertext belongs to another
        // machine's key.
        Assert.Contains("could not be decrypted on this machine", error.Message);
    }
}
