/*
 * Loads the application's XAML, then, once the framework is ready under a classic desktop
 * lifetime, opens the installer window bound to a view model with a new DownloadService.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using WelsaRio.Installer.Services;
using WelsaRio.Installer.ViewModels;
using WelsaRio.Installer.Views;

namespace WelsaRio.Installer;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Under any other lifetime no main window is set.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new InstallerWindow
            {
                DataContext = new InstallerViewModel(new DownloadService())
            };

        base.OnFrameworkInitializationCompleted();
    }
}
