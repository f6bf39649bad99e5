/*
 * Runs the view model against StandIn. The tests cover a failed release check, the first language
 * choice, and complete installs. Installed points XDG_DATA_HOME at a new temporary folder, which
 * moves the per-user install path there on Unix. It then runs Next and Install and expects the
 * result step.
 */
using WelsaRio.Installer.Services;
using WelsaRio.Installer.ViewModels;

namespace WelsaRio.Installer.Tests;

public class InstallerViewModelTests
{
    [Fact]
    public async Task Unreachable_server_says_why_and_gives_no_version()
    {
        // Starting and disposing a server leaves UPDATE_BASE_URL on a port that no longer listens,
        // so the fetch fails.
        new StandIn().Dispose();
        var vm = await StandIn.Started();
        Assert.StartsWith("Could not load the release information: ", vm.MetadataStatus);
        Assert.False(vm.HasVersion);
        Assert.Equal("", vm.VersionDisplay);
    }

    [Fact]
    public async Task First_language_follows_the_culture_by_name_then_prefix_else_English()
    {
        using var server = new StandIn();
        Assert.Equal("pt-BR", (await StandIn.Started("pt-PT")).SelectedLanguage.CultureName);
        Assert.Equal("en-US", (await StandIn.Started("fr-FR")).SelectedLanguage.CultureName);
    }

    private static async Task<InstallerViewModel> Installed(Func<string, string>? edit = null)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        using var server = new StandIn(edit);
        var vm = await StandIn.Started();
        vm.NextCommand.Execute(null);
        await vm.InstallCommand.ExecuteAsync(null);
        Assert.Equal(3, vm.CurrentStep);
        return vm;
    }

    [Fact]
    public async Task Install_unpacks_the_package_into_the_install_path()
    {
        var vm = await Installed();
        Assert.False(vm.HasError);
        Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, vm.InstallPath);
        // The package must hold an entry named WelsaRio at its root.
        Assert.True(File.Exists(Path.Combine(vm.InstallPath, "WelsaRio")));
    }

    [Fact]
    public async Task Install_of_a_missing_package_ends_on_the_error()
    {
        var vm = await Installed(json => json.Replace("welsario-2.4.0.zip", "missing.zip"));
        Assert.True(vm.HasError);
        Assert.Contains("404", vm.ErrorMessage);
        // The download fails before extraction could create the folder.
        Assert.False(Directory.Exists(vm.InstallPath));
    }

    [Fact]
    public async Task Open_starts_the_installed_app()
    {
        var vm = await Installed();
        vm.OpenAppCommand.Execute(null);
        var record = Path.Combine(vm.InstallPath, "ran.log");
        // Polls up to 100 times at 50 ms, about five seconds, for ran.log, which the started
        // program is expected to write.
        for (var i = 0; i < 100 && !File.Exists(record); i++)
            await Task.Delay(50);
        Assert.True(File.Exists(record));
    }
}
