/*
 * Release metadata: the latest version, the package's link and file name, and the release notes.
 */
namespace WelsaRio.Installer.Models;

public class SoftwareRelease
{
    public string LastVersion { get; set; } = "";
    public string DownloadLink { get; set; } = "";
    public string FileName { get; set; } = "";
    public List<ChangeLogEntry> ChangeLog { get; set; } = [];
}
