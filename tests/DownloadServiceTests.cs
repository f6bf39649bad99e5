/*
 * Tests FetchMetadataAsync against a StandIn server whose JSON each test rewrites with string
 * replacements. The tests cover a missing app id, the choice of download link, and title fallback
 * across cultures. Fetch starts the server, sets the UI culture that picks the titles, and
 * disposes the server after fetching.
 */
using System.Globalization;
using WelsaRio.Installer.Services;

namespace WelsaRio.Installer.Tests;

public class DownloadServiceTests
{
    private static async Task<Models.SoftwareRelease> Fetch(Func<string, string> edit, string culture = "en-US")
    {
        using var server = new StandIn(edit);
        CultureInfo.CurrentUICulture = new CultureInfo(culture);
        return await new DownloadService().FetchMetadataAsync();
    }

    [Fact]
    public async Task App_missing_from_the_index_throws()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => Fetch(json => json.Replace("welsario_v2", "welsario_v3")));
        Assert.Contains("not found in available.json", error.Message);
    }

    [Fact]
    public async Task Download_link_is_the_platform_update_then_the_software_link()
    {
        // A download_link added next to the platform update does not replace that update's file
        // name.
        var release = await Fetch(json => json.Replace("{ \"update\":", "{ \"download_link\": \"http://h/full.zip\", \"update\":"));
        Assert.Equal("welsario-2.4.0.zip", release.FileName);

        // Renaming the linux entries removes the platform match, so the software-level link,
        // renamed here to fallback.zip, is used.
        release = await Fetch(json => json.Replace("linux-", "other-").Replace("welsario-2.4.0.zip\",", "fallback.zip\","));
        Assert.Equal("fallback.zip", release.FileName);
        Assert.EndsWith("/fallback.zip", release.DownloadLink);
    }

    [Fact]
    public async Task Titles_fall_back_from_exact_to_prefix_to_English_to_first()
    {
        // The cases, in order: exact pt-BR; pt-PT reached through the pt prefix; de-DE falling
        // back to en-US; and, with en-US renamed, the first entry.
        Assert.Equal("Mapas mais rápidos", (await Fetch(json => json, "pt-BR")).ChangeLog[2].Title);
        Assert.Equal("Planejador de rotas", (await Fetch(json => json.Replace("pt-BR", "pt-PT"), "pt-BR")).ChangeLog[0].Title);
        Assert.Equal("Faster maps", (await Fetch(json => json, "de-DE")).ChangeLog[2].Title);
        Assert.Equal("Mapas mais rápidos", (await Fetch(json => json.Replace("en-US", "fr-FR"), "de-DE")).ChangeLog[2].Title);
    }
}
