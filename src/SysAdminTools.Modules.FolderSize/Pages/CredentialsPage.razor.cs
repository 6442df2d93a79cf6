/*
 * Blazor page for adding, editing, testing and deleting saved share credentials held in
 * CredentialStore. The form fields live in private state: Edit loads a stored entry into them,
 * Save validates and upserts, and Test probes the server with either the typed or the stored
 * password. Save and Delete end with Reload to refresh the list, and stored passwords are never
 * copied into the form.
 */
using System.Runtime.Versioning;
using Microsoft.AspNetCore.Components;
using SysAdminTools.Modules.FolderSize.Services;
using SysAdminTools.Platform.Windows.Network;

namespace SysAdminTools.Modules.FolderSize.Pages;

[Route("/tools/network-storage/credentials")]
public partial class CredentialsPage : ComponentBase
{
    [Inject] private CredentialStore Store { get; set; } = default!;

    private List<Core.Data.Entities.NetworkShareCredential> _creds = new();
    /// <summary>
    /// Null means the form is creating a new entry. A value means an existing entry is being
    /// edited, and a blank password is then allowed.
    /// </summary>
    private Guid? _editingId;
    private string _server = "";
    private string _domain = "";
    private string _username = "";
    private string _password = "";
    private string? _error;
    private string? _status;

    protected override async Task OnInitializedAsync() => await Reload();

    private async Task Reload()
    {
        var all = await Store.ListAsync();
        _creds = all.ToList();
    }

    private void ResetForm()
    {
        _editingId = null;
        _server = _domain = _username = _password = "";
        _error = _status = null;
    }

    private void Edit(Core.Data.Entities.NetworkShareCredential c)
    {
        _editingId = c.Id;
        _server = c.ServerKey;
        _domain = c.Domain ?? "";
        _username = c.Username;
        // The password is left blank rather than filled from the store; while it stays blank, Save
        // and Test read the stored one back by server.
        _password = "";
        _error = _status = null;
    }

    private async Task Save()
    {
        _error = _status = null;
        if (string.IsNullOrWhiteSpace(_server) || string.IsNullOrWhiteSpace(_username))
        {
            _error = "Server and username are required.";
            return;
        }
        if (_editingId is null && string.IsNullOrEmpty(_password))
        {
            _error = "Password is required.";
            return;
        }

        try
        {
            // If editing existing and password blank, keep the stored one.
            if (_editingId is not null && string.IsNullOrEmpty(_password))
            {
                // The lookup uses the server text in the form, not _editingId, and the stored
                // password is passed back to UpsertAsync unchanged.
                var existing = await Store.ResolveAsync(_server);
                if (existing is null) { _error = "Existing credential not found."; return; }
                await Store.UpsertAsync(_server, _domain, _username, existing.Password);
            }
            else
            {
                await Store.UpsertAsync(_server, _domain, _username, _password);
            }
            _status = $"Saved credential for '{_server}'.";
            // ResetForm also clears _status, so this wrapper restores the success message after
            // the fields are cleared.
            ResetFormKeepStatus();
            await Reload();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }

    private void ResetFormKeepStatus()
    {
        var msg = _status;
        ResetForm();
        _status = msg;
    }

    [SupportedOSPlatform("windows")]
    private async Task Test()
    {
        _error = _status = null;
        if (string.IsNullOrWhiteSpace(_server) || string.IsNullOrWhiteSpace(_username))
        {
            _error = "Server and username are required to test.";
            return;
        }
        string password;
        if (!string.IsNullOrEmpty(_password))
        {
            password = _password;
        }
        else
        {
            var existing = await Store.ResolveAsync(_server);
            if (existing is null) { _error = "No saved credential for this server — enter a password to test."; return; }
            password = existing.Password;
        }

        // For server fs01, domain CORP and username admin, this probes \\fs01 as CORP\admin. An
        // empty domain sends the bare username.
        var shareRoot = $"\\\\{_server}";
        var fullUser = string.IsNullOrEmpty(_domain) ? _username : $"{_domain}\\{_username}";
        try
        {
            // Probe runs on the thread pool through Task.Run. A ShareConnectionException is
            // reported with its Kind in front of the message, and any other exception with its
            // message alone.
            await Task.Run(() => ShareConnection.Probe(shareRoot, fullUser, password));
            _status = $"Connected to {shareRoot} successfully.";
        }
        catch (ShareConnectionException ex)
        {
            _error = $"{ex.Kind}: {ex.Message}";
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }

    private async Task Delete(Guid id)
    {
        await Store.DeleteAsync(id);
        // Clears the form when the deleted entry is the one being edited, so _editingId does not
        // keep pointing at a removed id.
        if (_editingId == id) ResetForm();
        await Reload();
    }
}
