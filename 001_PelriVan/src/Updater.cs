/*
 * Checks a remote version.json against the running version. If a newer release with a Windows
 * installer exists and the user agrees, it shows UpdatePopup to download it. Any error, missing
 * piece or refusal ends the check quietly with false. The result is true only when the popup
 * reports that the installer started.
 */
using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui.Controls;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;


namespace PelriVan
{
    public static class Updater
    {
        // Location hosting version.json; PELRIVAN_UPDATE_URL points the check at another server.
        public static readonly string UpdateUrl = Environment.GetEnvironmentVariable("PELRIVAN_UPDATE_URL") ?? "https://updates.example/app";
        /// <summary>
        /// Trimming a trailing slash avoids a double slash before version.json.
        /// </summary>
        private static string VersionJsonUrl => UpdateUrl.TrimEnd('/') + "/version.json";

        public static async Task<bool> CheckForUpdatesAsync()
        {
            bool updating = false;
            await Global.SafeWait("Updater", async () =>
            {
                try
                {
                    // The 30-second timeout keeps an unreachable server from holding the check
                    // open.
                    using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                    string json = await client.GetStringAsync(VersionJsonUrl);

                    // Case-insensitive matching also accepts keys whose casing differs from the
                    // JsonPropertyName names.
                    var manifest = JsonSerializer.Deserialize<UpdateManifest>(
                        json,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    if (manifest == null ||
                        !Version.TryParse(manifest.Version, out Version latest))
                    {
                        return;   // Malformed manifest - skip silently.
                    }

                    if (!Version.TryParse(Global.GetVersion(), out Version current))
                    {
                        return;
                    }

                    // System.Version compares numerically field by field, so 1.10.0 is newer than
                    // 1.9.0, and an equal version does not prompt.
                    if (latest <= current)
                    {
                        return;   // Already up to date.
                    }

                    string installerUrl = manifest.WindowsUrl;
                    if (string.IsNullOrWhiteSpace(installerUrl))
                    {
                        return;   // No installer published - skip silently.
                    }

                    // No prompt is shown unless the application has at least one window; the alert
                    // and the popup are both hosted on Global.AlertPage.
                    var root = Application.Current?.Windows.Count > 0
                        ? Global.AlertPage
                        : null;
                    if (root == null)
                    {
                        return;
                    }

                    string message = $"Version {latest} is available. Do you want to update now?";
                    if (!string.IsNullOrWhiteSpace(manifest.Notes))
                    {
                        message += "\n\n" + manifest.Notes;
                    }

                    bool yes = await root.DisplayAlertAsync(
                        "Update",
                        message,
                        "Yes",
                        "No");

                    if (!yes)
                    {
                        return;
                    }

                    var popup = new UpdatePopup(installerUrl);
                    await root.ShowPopupAsync(popup);
                    // Reads the flag UpdatePopup sets just before it launches the installer.
                    updating = popup.Started;
                }
                catch (Exception) // Network/parse errors are expected normally.
                {}
            });
            return  updating;
        }

        private sealed class UpdateManifest
        {
            [JsonPropertyName("version")]
            public string Version { get; set; }

            [JsonPropertyName("windowsUrl")]
            public string WindowsUrl { get; set; }

            [JsonPropertyName("macUrl")]
            public string MacUrl { get; set; }

            [JsonPropertyName("notes")]
            public string Notes { get; set; }
        }
    }
}
