using System.Text.Json;
using System.Text.Json.Nodes;
using JalsaRen.Launcher.Services.Update;

namespace JalsaRen.Launcher.Services;

// Per-user launcher settings, kept apart from the install's launcher.json.
public sealed class UserSettings
{
    /// <summary>
    /// Every member is nullable so that a key absent from settings.json stays distinguishable from
    /// one that was set.
    /// </summary>
    public string? ClientPath { get; set; }
    public string? Language { get; set; }
    public List<string>? GameLanguages { get; set; }
    public string? Theme { get; set; }
    public string? GameLanguage { get; set; }
    public bool? MinimizeOnLaunch { get; set; }
    public List<UpdateMirror>? UpdateMirrors { get; set; }
    // accountId -> nl_id of the selected game account; present only once a user
    // has actually made a selection, so "nothing picked yet" is distinguishable
    // from "picked account null".
    public Dictionary<string, long>? SelectedGameAccounts { get; set; }
    // Client dirs we've found before (per-user), in move-suggestion order.
    public List<string>? KnownClientDirs { get; set; }
    // Client dirs the user pressed No on for the move suggestion.
    public List<string>? DeclinedClientDirs { get; set; }
    // Install dir the install offer was dismissed for.
    public string? InstallOfferDismissedFor { get; set; }
    // Last screen the WebView showed.
    public string? Route { get; set; }
    // Game language -> the launch last chosen for it; the self-test clears it.
    public Dictionary<string, string>? LaunchesByLanguage { get; set; }
}
