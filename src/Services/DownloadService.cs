/*
 * Finds this app in the update server's index, fetches its metadata, builds a release record
 * (version, download link for this platform, file name, localized change log), and can stream a
 * file into a temp folder while reporting progress. FetchMetadataAsync makes two requests in
 * order: the index (available.json) supplies the app's type, which becomes the folder segment of
 * the second URL. GetPlatformId picks which platform entry supplies the link, and
 * GetLocalizedString picks title and description text for the current UI culture. DownloadAsync is
 * separate and expects the caller to pass the link and file name from that record. All requests
 * share one static HttpClient, and every URL is built from BaseUrl.
 */
using WelsaRio.Installer.Models;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace WelsaRio.Installer.Services;

public class DownloadService
{
    // Static HttpClient shared for the whole application lifetime
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(30),
        DefaultRequestHeaders = { { "User-Agent", "WelsaRio-Installer/2.0" } }
    };

    /// <summary>
    /// Read again on every access, so a changed variable applies to the next request. The value
    /// must end with a slash, because paths are appended by plain string concatenation.
    /// </summary>
    private static string BaseUrl => Environment.GetEnvironmentVariable("UPDATE_BASE_URL")
        ?? "https://updates.example/common/versioncontrol/softwares/";
    private const string IndexFile = "available.json";
    private const string AppId = "welsario_v2";

    /// <summary>
    /// Downloads metadata from the update server.
    /// </summary>
    public async Task<SoftwareRelease> FetchMetadataAsync(CancellationToken ct = default)
    {
        var indexUrl = BaseUrl + IndexFile;
        var indexJson = await _http.GetStringAsync(indexUrl, ct);

        string? appType = null;
        using (var indexDoc = JsonDocument.Parse(indexJson))
        {
            // The index root must be a JSON array, or EnumerateArray throws. Only the first entry
            // with a matching id counts; if that entry has no "type", appType stays null and the
            // not-found exception below is thrown.
            foreach (var item in indexDoc.RootElement.EnumerateArray())
            {
                if (item.TryGetProperty("id", out var appId) && appId.GetString() == AppId)
                {
                    if (!item.TryGetProperty("type", out var typeEl))
                        break;
                    appType = typeEl.GetString();
                    break;
                }
            }
        }

        if (string.IsNullOrEmpty(appType))
            throw new InvalidOperationException($"App '{AppId}' not found in available.json.");

        // For example, type "desktop" gives BaseUrl + "desktop/welsario_v2.json".
        var metaUrl = $"{BaseUrl}{appType}/{AppId}.json";
        var metaJson = await _http.GetStringAsync(metaUrl, ct);

        using var metaDoc = JsonDocument.Parse(metaJson);
        var root = metaDoc.RootElement;

        if (!root.TryGetProperty("items", out var items) ||
            !items.TryGetProperty("software", out var softwareArr) ||
            softwareArr.GetArrayLength() == 0)
            throw new InvalidOperationException("Unexpected JSON structure: items.software not found.");

        // Only the first entry of items.software is read; any others are ignored.
        var sw = softwareArr[0];
        string downloadLink = "";
        // Link order: the platform entry's "update", then its "download_link". The top-level
        // "download_link" is used only when there is no platforms object or no key for this
        // platform. A platform entry with neither field leaves the link empty.
        if (sw.TryGetProperty("platforms", out var platforms) &&
            platforms.TryGetProperty(GetPlatformId(), out var plat))
        {
            downloadLink = plat.TryGetProperty("update", out var upd)
                ? upd.GetString() ?? ""
                : plat.TryGetProperty("download_link", out var dl) ? dl.GetString() ?? "" : "";
        }
        else if (sw.TryGetProperty("download_link", out var fallback))
            downloadLink = fallback.GetString() ?? "";

        var fileName = string.IsNullOrEmpty(downloadLink)
            ? ""
            : Path.GetFileName(new Uri(downloadLink).AbsolutePath);

        var release = new SoftwareRelease
        {
            LastVersion  = sw.TryGetProperty("last_version", out var lv) ? lv.GetString() ?? "" : "",
            DownloadLink = downloadLink,
            FileName     = fileName,
        };

        if (sw.TryGetProperty("change_log", out var changeLog))
        {
            // If change_log is absent, ChangeLog is left as it is.
            release.ChangeLog = [];
            foreach (var entry in changeLog.EnumerateArray())
            {
                var ce = new ChangeLogEntry
                {
                    Type = entry.TryGetProperty("type", out var typeVal) ? typeVal.GetString() ?? "" : "",
                    ImageUrl = entry.TryGetProperty("img_url", out var img) ? img.GetString() ?? "" : "",
                };

                if (entry.TryGetProperty("title", out var titleEl))
                {
                    // Only the object form fills Titles; a plain string title sets Title alone.
                    if (titleEl.ValueKind == JsonValueKind.Object)
                        foreach (var prop in titleEl.EnumerateObject())
                            ce.Titles[prop.Name] = prop.Value.GetString() ?? "";
                    ce.Title = GetLocalizedString(titleEl);
                }

                if (entry.TryGetProperty("description", out var descEl))
                {
                    if (descEl.ValueKind == JsonValueKind.Object)
                        foreach (var prop in descEl.EnumerateObject())
                            ce.Descriptions[prop.Name] = prop.Value.GetString() ?? "";
                    ce.Description = GetLocalizedString(descEl);
                }

                release.ChangeLog.Add(ce);
            }
        }

        // Checked after the change log is parsed, so a malformed change log throws first.
        if (string.IsNullOrEmpty(release.LastVersion))
            throw new InvalidOperationException("Field 'last_version' is empty in server response.");

        return release;
    }

    private static string GetLocalizedString(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.String)
            return element.GetString() ?? "";

        if (element.ValueKind != JsonValueKind.Object)
            return "";

        // Resolution order: exact culture name, then the first key starting with the language
        // part, then "en-US", then the first key. Example: with UI "de-AT" and keys "en-US" and
        // "de-DE", there is no exact match, and the prefix "de" returns the "de-DE" text.
        string currentUi = System.Globalization.CultureInfo.CurrentUICulture.Name;

        if (element.TryGetProperty(currentUi, out var exact))
            return exact.GetString() ?? "";

        string prefix = currentUi.Contains('-') ? currentUi.Split('-')[0] : currentUi;
        foreach (var prop in element.EnumerateObject())
        {
            if (prop.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return prop.Value.GetString() ?? "";
        }

        if (element.TryGetProperty("en-US", out var fallback))
            return fallback.GetString() ?? "";

        var first = element.EnumerateObject();
        return first.MoveNext() ? first.Current.Value.GetString() ?? "" : "";
    }

    /// <summary>
    /// Downloads the file to the temp directory.
    /// </summary>
    public async Task<string> DownloadAsync(string url, string fileName,
        IProgress<double> progress, CancellationToken ct = default)
    {
        // Every download goes to one fixed temp subfolder, and File.Create overwrites a file of
        // the same name.
        var tempDir = Path.Combine(Path.GetTempPath(), "WelsaRio_Install");
        Directory.CreateDirectory(tempDir);
        var destPath = Path.Combine(tempDir, fileName);

        // ResponseHeadersRead returns once headers arrive, so the body is streamed in chunks
        // rather than buffered whole in memory.
        using var response = await _http.GetAsync(url,
            HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        // Without Content-Length, total is -1 and no progress is ever reported. Progress is a
        // percentage: 40960 of 163840 bytes reports 25.0.
        long total = response.Content.Headers.ContentLength ?? -1L;
        await using var src = await response.Content.ReadAsStreamAsync(ct);
        await using var dst = File.Create(destPath);

        byte[] buffer = new byte[81920];
        long downloaded = 0;
        int read;
        while ((read = await src.ReadAsync(buffer, ct)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, read), ct);
            downloaded += read;
            if (total > 0)
                progress.Report(downloaded * 100.0 / total);
        }

        return destPath;
    }

    /// <summary>
    /// Returns the key looked up in the metadata's platforms object. Any OS other than Windows, and
    /// any architecture other than Arm64, falls back to an x64 or Linux name.
    /// </summary>
    private static string GetPlatformId()
    {
        if (OperatingSystem.IsWindows())
            return System.Runtime.InteropServices.RuntimeInformation.OSArchitecture
                == System.Runtime.InteropServices.Architecture.Arm64
                ? "windows-arm64"
                : "windows-x64";

        if (OperatingSystem.IsLinux())
            return System.Runtime.InteropServices.RuntimeInformation.OSArchitecture
                == System.Runtime.InteropServices.Architecture.Arm64
                ? "linux-arm64"
                : "linux-x64";

        return "linux-x64";
    }
}
