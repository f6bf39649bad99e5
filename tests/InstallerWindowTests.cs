/*
 * Drives the real InstallerWindow on Avalonia's headless platform. Shown flushes queued UI jobs
 * and layout, then lists the text of every visible TextBlock. Find returns the single visible
 * control whose content equals the given string. Click presses and releases the left button at
 * that control's mid-height, 10 pixels in from its left edge. The tests check page switching, the
 * install path shown for each option, the release notes after the check, and language switching.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WelsaRio.Installer.Services;
using WelsaRio.Installer.ViewModels;
using WelsaRio.Installer.Views;

namespace WelsaRio.Installer.Tests;

public class InstallerWindowTests
{
    private static List<string?> Shown(Window window)
    {
        // Pending dispatcher jobs run first, so property changes reach the controls before layout
        // and reading.
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        return window.GetVisualDescendants().OfType<TextBlock>()
            .Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
    }

    private static ContentControl Find(Window window, string content)
    {
        // Called only to flush. Single throws unless exactly one visible control matches, for
        // example when a label appears on two visible pages.
        Shown(window);
        return window.GetVisualDescendants().OfType<ContentControl>()
            .Single(c => c.IsEffectivelyVisible && c.Content as string == content);
    }

    private static void Click(Window window, string content)
    {
        var control = Find(window, content);
        // Converts the control's local point into window coordinates; the result is null only when
        // the two share no visual tree.
        var point = control.TranslatePoint(new Point(10, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
    }

    [AvaloniaFact]
    public async Task Opens_on_Welcome_and_moves_between_Welcome_and_Options()
    {
        using var server = new StandIn();
        var window = new InstallerWindow { DataContext = await StandIn.Started() };
        window.Show();
        Assert.Contains("Welcome", Shown(window));

        Click(window, "Next");
        Assert.Contains("Installation options", Shown(window));
        Assert.DoesNotContain("Welcome", Shown(window));
        Click(window, "Install for all users");
        // Expects the all-users path used outside Windows, so this assertion holds only off
        // Windows.
        Assert.Contains("/opt/WelsaRio", Shown(window));
        Click(window, "Install for the current user only");
        Assert.Contains(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "WelsaRio"), Shown(window));

        Click(window, "Back");
        Assert.Contains("Welcome", Shown(window));
    }

    [AvaloniaFact]
    public async Task Release_check_shows_the_version_and_release_notes()
    {
        using var server = new StandIn();
        CultureInfo.CurrentUICulture = new CultureInfo("en-US");
        var vm = new InstallerViewModel(new DownloadService());
        // Read before any await, while the check started by the constructor is still pending.
        Assert.Equal("Checking for updates…", vm.MetadataStatus);
        var window = new InstallerWindow { DataContext = vm };
        window.Show();

        // Polls here rather than calling Started, so the window is already shown while the check
        // finishes.
        while (vm.IsLoadingMetadata)
            await Task.Delay(10);
        var shown = Shown(window);
        Assert.Contains("Version 2.4.0", shown);
        // The nine texts after the heading are badge, title and description for each of the three
        // notes in order, with the badges upper-cased.
        Assert.Equal(["NEW", "Route planner", "Plan a trip across the city in one step.",
                "FIX", "Crash on start fixed", "The app no longer closes when offline.",
                "IMPROVEMENT", "Faster maps", "Maps load twice as fast."],
            shown.SkipWhile(t => t != "What's new").Skip(1).Take(9));
        Assert.DoesNotContain("Checking for updates…", shown);
        Assert.True(Find(window, "Next").IsEffectivelyEnabled);
    }

    [AvaloniaFact]
    public async Task Picking_a_language_translates_the_texts_and_release_notes()
    {
        using var server = new StandIn();
        var window = new InstallerWindow { DataContext = await StandIn.Started() };
        window.Show();
        var languages = window.GetVisualDescendants().OfType<ComboBox>().Single();

        // Index 1 is pt-BR in AvailableLanguages. The texts that follow show that the selection
        // reaches SelectedLanguage, whose change handler refreshes every text.
        languages.SelectedIndex = 1;
        var shown = Shown(window);
        Assert.Equal("Instalador do WelsaRio", window.Title);
        // Except leaves the expected texts that are missing, so an empty result means all of them
        // are shown.
        Assert.Empty(new[] { "Bem-vindo", "Versão 2.4.0", "Avançar", "Planejador de rotas" }.Except(shown));

        languages.SelectedIndex = 0;
        Assert.Empty(new[] { "Welcome", "Version 2.4.0", "Next", "Route planner" }.Except(Shown(window)));
    }
}
