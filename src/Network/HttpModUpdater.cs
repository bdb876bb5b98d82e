/*
 * Keeps a local mods folder in step with the list of mods published by the server's HTTP API. The
 * list's SHA-256 values are compared with a JSON record of the hashes installed last time, and
 * only new, changed or missing files are downloaded. Each download is hashed while it streams to
 * disk; a mismatch deletes the file, and a match updates the record. One named jar then gets a
 * small JSON entry holding the Base64 username written into it. SyncModsAsync is the only entry
 * point, and all requests share one HttpClient that sends a hardware-ID header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace TorbeFen.Network;

/// <summary>
/// Syncs mods from the server to the local .belnorel/mods directory.
/// </summary>
public static class HttpModUpdater
{
    /// <summary>
    /// The host is read from the current settings on every access, so a changed server address
    /// applies to the next request; the port is fixed.
    /// </summary>
    private static string ApiBaseUrl => $"https://{SettingsManager.Current.ServerAddress}:8081";
    /// <summary>
    /// Sent as the raw Authorization header value on both the list request and every download
    /// request.
    /// </summary>
    private const string ApiSecret = "YOUR_API_SECRET";

    /// <summary>
    /// One entry of the list response; when sha256 is missing or empty the mod is downloaded on
    /// every sync and is not checked after download.
    /// </summary>
    public class RemoteModInfo
    {
        [JsonPropertyName("name")]
        public string name { get; set; } = "";
        [JsonPropertyName("size")]
        public long size { get; set; }
        [JsonPropertyName("sha256")]
        public string? sha256 { get; set; }
    }

    /// <summary>
    /// Sits under the per-user roaming application data folder; the sync record file lives one
    /// level up, in the .belnorel folder itself.
    /// </summary>
    private static readonly string LocalModsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        ".belnorel", "mods");

    private static readonly HttpClient _http;

    static HttpModUpdater()
    {
        _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(60)
        };
        // A default header, so it goes out with every request this client sends, unlike the
        // Authorization header, which is added per message.
        _http.DefaultRequestHeaders.Add("Belnorel-HWID", HardwareIDHelper.GetSecureHardwareId());
    }

    /// <summary>
    /// Expects a path already normalized by Path.GetFullPath; the trailing separator stops a
    /// sibling such as ".../mods2/a.jar" from passing a prefix test against ".../mods".
    /// </summary>
    private static bool IsInsideModsDir(string fullPath)
    {
        var baseDir = Path.GetFullPath(LocalModsDir);
        if (!baseDir.EndsWith(Path.DirectorySeparatorChar))
            baseDir += Path.DirectorySeparatorChar;
        return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A failed list request throws; a failed download or a hash mismatch only reports status and
    /// moves on. onProgress gets a fraction from 0 to 1 that starts again for each file.
    /// </summary>
    public static async Task SyncModsAsync(string? currentUsername, Action<string>? onStatus = null, Action<double>? onProgress = null)
    {
        onStatus?.Invoke("Connecting to update server...");

        if (!Directory.Exists(LocalModsDir))
            Directory.CreateDirectory(LocalModsDir);

        // 1. List remote mods using secure API key
        var listReq = new HttpRequestMessage(HttpMethod.Get, $"{ApiBaseUrl}/api/mods/list");
        listReq.Headers.Add("Authorization", ApiSecret);
        var response = await _http.SendAsync(listReq);
        if (!response.IsSuccessStatusCode)
        {
            string reason = await response.Content.ReadAsStringAsync();
            // A non-success list response stops the whole sync, with the response body included in
            // the exception message.
            throw new Exception($"Server returned {response.StatusCode}: {reason}");
        }

        var json = await response.Content.ReadAsStringAsync();
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // A body of JSON null gives null, which becomes an empty list, so nothing is downloaded.
        var remoteMods = JsonSerializer.Deserialize<List<RemoteModInfo>>(json, options)
                         ?? new List<RemoteModInfo>();

        onStatus?.Invoke($"Found {remoteMods.Count} mod(s) on server...");

        // 2. Load local sync metadata
        var belnorelDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".belnorel");
        string metaJsonPath = Path.Combine(belnorelDir, "sync_meta.json");
        
        var localMeta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(metaJsonPath))
        {
            try
            {
                var metaJsonStr = await File.ReadAllTextAsync(metaJsonPath);
                // Any read or parse error is swallowed and the empty dictionary is kept, so a
                // damaged record only causes re-downloads.
                localMeta = JsonSerializer.Deserialize<Dictionary<string, string>>(metaJsonStr, options) ?? localMeta;
            }
            catch { }
        }

        // Mods that are rejected, fail to download or fail the hash check count toward neither
        // total.
        int synced = 0, skipped = 0;

        foreach (var mod in remoteMods)
        {
            // Combining before normalizing resolves any ".." segments, so IsInsideModsDir sees the
            // real target.
            var localPath = Path.GetFullPath(Path.Combine(LocalModsDir, mod.name));
            if (string.IsNullOrWhiteSpace(mod.name) || !IsInsideModsDir(localPath))
            {
                onStatus?.Invoke($"Invalid mod name {mod.name}, skipping...");
                continue;
            }

            // 2. Smart sync: compare SHA256 hashes.
            // If hash data is missing from the server response, always re-download to be safe.
            if (!string.IsNullOrEmpty(mod.sha256)
                && localMeta.TryGetValue(mod.name, out var localHash)
                && localHash == mod.sha256
                && File.Exists(localPath))
            {
                // A skip needs a server hash, an identical recorded hash and the file still on
                // disk, so a deleted mod is fetched again even when the record says it is current.
                skipped++;
                continue;
            }

            onStatus?.Invoke($"Downloading {mod.name}...");

            // Escaping keeps names with spaces, & or = from breaking the query string.
            var reqDown = new HttpRequestMessage(HttpMethod.Get, $"{ApiBaseUrl}/api/mods/download?file={Uri.EscapeDataString(mod.name)}");
            reqDown.Headers.Add("Authorization", ApiSecret);
            // ResponseHeadersRead lets the body be read from the network in chunks instead of
            // being buffered whole first.
            using var resp = await _http.SendAsync(reqDown, HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode)
            {
                onStatus?.Invoke($"Failed to download {mod.name}, skipping...");
                // The existing local file and its recorded hash are left as they were.
                continue;
            }

            using var stream = await resp.Content.ReadAsStreamAsync();
            // FileMode.Create truncates any existing copy, so the old file is overwritten before
            // the new one has been verified.
            using var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None);
            // Hashing the same buffers that are written avoids reading the file back afterwards.
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            byte[] buffer = new byte[81920];
            long totalRead = 0;
            int bytesRead;
            int lastReportedPercent = -1;

            while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                totalRead += bytesRead;
                await fileStream.WriteAsync(buffer, 0, bytesRead);
                sha.AppendData(buffer, 0, bytesRead);

                if (mod.size > 0 && onProgress != null)
                {
                    // Example: size 1,000,000, first chunk 81,920 bytes gives 8,192,000 /
                    // 1,000,000 = 8 percent and a callback value of 0.08192; the callback fires at
                    // most once per whole-percent step.
                    int currentPercent = (int)((totalRead * 100) / mod.size);
                    if (currentPercent > lastReportedPercent)
                    {
                        lastReportedPercent = currentPercent;
                        onProgress((double)totalRead / mod.size);
                    }
                }
            }

            // Closed here so the handle is released before File.Delete or ZipFile.Open opens the
            // same path again.
            fileStream.Close();
            // A file that does not match the hash the server lists is removed, not installed.
            if (!string.IsNullOrEmpty(mod.sha256) && !Convert.ToHexString(sha.GetHashAndReset()).Equals(mod.sha256, StringComparison.OrdinalIgnoreCase))
            {
                // The record is not updated, so the next sync tries this mod again.
                File.Delete(localPath);
                onStatus?.Invoke($"{mod.name} does not match its hash, skipping...");
                continue;
            }
            // A mod with no server hash is recorded as an empty string, which the skip test never
            // accepts.
            localMeta[mod.name] = mod.sha256 ?? "";

            // WATERMARK INJECTION: embed the user's username in the jar.
            // We strictly use the parameter provided by the caller (which comes from the authenticated user).
            // If no valid username is passed, no watermark is injected.
            string finalUser = currentUsername ?? "";

            // Only this file name, in any letter case, and only when a non-blank username was
            // given.
            if (mod.name.Equals("Belnorel.jar", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(finalUser))
            {
                try
                {
                    // Update mode rewrites the archive on disposal. The file on disk then differs
                    // from the server hash, but the skip test compares recorded hashes only, so it
                    // is not re-downloaded.
                    using var zip = System.IO.Compression.ZipFile.Open(localPath, System.IO.Compression.ZipArchiveMode.Update);
                    var entryPath = "assets/belnorel/fonts/icons.json";
                    var existingEntry = zip.GetEntry(entryPath);
                    // Removing first leaves one entry at this path, since CreateEntry would
                    // otherwise add a second one with the same name.
                    if (existingEntry != null) existingEntry.Delete();
                    
                    var newEntry = zip.CreateEntry(entryPath);
                    // The writer is disposed before the archive, so the entry text is flushed
                    // before the archive is saved.
                    using var writer = new StreamWriter(newEntry.Open());
                    // For example, "ab" becomes "YWI=".
                    var obfuscatedUsername = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(finalUser));
                    // Doubled braces in the interpolated string produce literal braces, giving a
                    // JSON object with one key.
                    writer.Write($"{{\n  \"icons_id\": \"{obfuscatedUsername}\"\n}}");
                }
                catch (Exception ex)
                {
                    // The download is kept and still counted as synced.
                    onStatus?.Invoke($"Watermark trace failed: {ex.Message}");
                }
            }

            synced++;
        }

        // 6. Save updated metadata (hidden)
        try
        {
            // Overwriting a hidden file in create mode fails on Windows, so the flag is cleared
            // before the write and set again after it.
            if (File.Exists(metaJsonPath))
            {
                var attr = File.GetAttributes(metaJsonPath);
                if (attr.HasFlag(FileAttributes.Hidden))
                    File.SetAttributes(metaJsonPath, attr & ~FileAttributes.Hidden);
            }
            var metaJsonStr = JsonSerializer.Serialize(localMeta, new JsonSerializerOptions { WriteIndented = true });

            await File.WriteAllTextAsync(metaJsonPath, metaJsonStr);
            // SetAttributes replaces all attributes, leaving Hidden as the only one.
            File.SetAttributes(metaJsonPath, FileAttributes.Hidden);
        }
        catch (Exception)
        {
            // The sync itself has already finished, so a save failure is only reported.
            onStatus?.Invoke("Warning: Failed to save sync metadata — mods may re-download next time.");
        }

        if (synced == 0)
            onStatus?.Invoke($"All {skipped} mod(s) are up to date.");
        else
            onStatus?.Invoke($"Updated {synced} mod(s), {skipped} already current.");
    }
}
