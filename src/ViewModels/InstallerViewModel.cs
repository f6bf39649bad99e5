/*
 * Drives a four-step install wizard in two languages, with step 0 for welcome, 1 for options, 2
 * for installing and 3 for the result. The constructor picks a language from the UI culture and
 * starts the release check without awaiting it. When the check ends, Refresh re-picks the
 * release-note texts and announces that every property changed. Installing downloads the package
 * through DownloadService with progress, extracts it into InstallPath, and then ends on step 3
 * whether or not it worked.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelsaRio.Installer.Models;
using WelsaRio.Installer.Services;

namespace WelsaRio.Installer.ViewModels;

public partial class InstallerViewModel : ObservableObject
{
    private const string Product = "WelsaRio";

    // Every text the wizard shows, one column a language in the order of AvailableLanguages.
    private static readonly Dictionary<string, string[]> Texts = new()
    {
        [nameof(TitleText)] = ["WelsaRio Installer", "Instalador do WelsaRio"],
        [nameof(WelcomeHeading)] = ["Welcome", "Bem-vindo"],
        [nameof(WelcomeSub)] = ["This wizard installs the latest version of WelsaRio on your computer.",
            "Este assistente instala a versão mais recente do WelsaRio no seu computador."],
        [nameof(ReleaseNotesHeading)] = ["What's new", "Novidades"],
        [nameof(OptionsHeading)] = ["Installation options", "Opções de instalação"],
        [nameof(OptionUser)] = ["Install for the current user only", "Instalar somente para o usuário atual"],
        [nameof(OptionAll)] = ["Install for all users", "Instalar para todos os usuários"],
        [nameof(InstallPathLabel)] = ["Install location", "Local de instalação"],
        [nameof(InstallingHeading)] = ["Installing…", "Instalando…"],
        [nameof(SuccessTitle)] = ["Installation complete", "Instalação concluída"],
        [nameof(SuccessSub)] = ["WelsaRio is ready to use.", "O WelsaRio está pronto para uso."],
        [nameof(InstalledAtLabel)] = ["Installed at:", "Instalado em:"],
        [nameof(ErrorTitle)] = ["Installation failed", "Falha na instalação"],
        [nameof(BtnNext)] = ["Next", "Avançar"],
        [nameof(BtnBack)] = ["Back", "Voltar"],
        [nameof(BtnInstall)] = ["Install", "Instalar"],
        [nameof(BtnOpen)] = ["Open", "Abrir"],
        [nameof(BtnClose)] = ["Close", "Fechar"],
        ["Checking"] = ["Checking for updates…", "Verificando atualizações…"],
        ["LoadFailed"] = ["Could not load the release information: {0}",
            "Não foi possível carregar as informações da versão: {0}"],
        ["Version"] = ["Version {0}", "Versão {0}"],
        ["Downloading"] = ["Downloading… {0:0}%", "Baixando… {0:0}%"],
        ["Extracting"] = ["Extracting…", "Extraindo…"],
    };

    private readonly DownloadService _downloadService;
    /// <summary>
    /// Set only when the release check succeeds; the version, the changelog and the download all
    /// read it.
    /// </summary>
    private SoftwareRelease? _release;
    private string? _metadataError;

    /// <summary>
    /// Set in the constructor; each change switches the UI culture and refreshes every text.
    /// </summary>
    [ObservableProperty]
    private LanguageOption _selectedLanguage = null!;

    [ObservableProperty]
    private int _currentStep;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MetadataStatus))]
    private bool _isLoadingMetadata;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InstallPath))]
    private bool _installForAllUsers;

    [ObservableProperty]
    private double _downloadProgress;

    /// <summary>
    /// True while no percentage is known, which is before the first progress report and during
    /// extraction.
    /// </summary>
    [ObservableProperty]
    private bool _isIndeterminate;

    [ObservableProperty]
    private string _statusMessage = "";

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private string _errorMessage = "";

    public InstallerViewModel(DownloadService downloadService)
    {
        _downloadService = downloadService;
        var ui = CultureInfo.CurrentUICulture.Name;
        // Tries the exact culture name first, then the same language prefix, then the first entry.
        // For example, a pt-PT UI gets pt-BR and an fr-FR UI gets en-US.
        SelectedLanguage = AvailableLanguages.FirstOrDefault(l => l.CultureName == ui)
            ?? AvailableLanguages.FirstOrDefault(l => l.CultureName.Split('-')[0] == ui.Split('-')[0])
            ?? AvailableLanguages[0];
        // Not awaited, so the constructor returns at once. Fetch failures are caught inside, and
        // IsLoadingMetadata shows when the check has ended.
        _ = LoadMetadataAsync();
    }

    /// <summary>
    /// This order is the column order of every Texts entry, so adding a language needs a matching
    /// column in each entry.
    /// </summary>
    public List<LanguageOption> AvailableLanguages { get; } =
        [new("en-US", "English"), new("pt-BR", "Português (Brasil)")];

    public string TitleText => Text(nameof(TitleText));
    public string WelcomeHeading => Text(nameof(WelcomeHeading));
    public string WelcomeSub => Text(nameof(WelcomeSub));
    public string ReleaseNotesHeading => Text(nameof(ReleaseNotesHeading));
    public string OptionsHeading => Text(nameof(OptionsHeading));
    public string OptionUser => Text(nameof(OptionUser));
    public string OptionAll => Text(nameof(OptionAll));
    public string InstallPathLabel => Text(nameof(InstallPathLabel));
    public string InstallingHeading => Text(nameof(InstallingHeading));
    public string SuccessTitle => Text(nameof(SuccessTitle));
    public string SuccessSub => Text(nameof(SuccessSub));
    public string InstalledAtLabel => Text(nameof(InstalledAtLabel));
    public string ErrorTitle => Text(nameof(ErrorTitle));
    public string BtnNext => Text(nameof(BtnNext));
    public string BtnBack => Text(nameof(BtnBack));
    public string BtnInstall => Text(nameof(BtnInstall));
    public string BtnOpen => Text(nameof(BtnOpen));
    public string BtnClose => Text(nameof(BtnClose));

    /// <summary>
    /// Shows the checking text while loading and nothing after success. After a failure it shows
    /// the failure text, with the exception message filling {0}.
    /// </summary>
    public string MetadataStatus => IsLoadingMetadata ? Text("Checking")
        : _metadataError is null ? "" : string.Format(Text("LoadFailed"), _metadataError);

    public string VersionDisplay => _release is null ? "" : string.Format(Text("Version"), _release.LastVersion);

    public bool HasVersion => _release is not null;

    public List<ChangeLogEntry> ChangelogItems => _release?.ChangeLog ?? [];

    public bool HasChangelog => ChangelogItems.Count > 0;

    /// <summary>
    /// Per-user installs go under local application data, in Programs/WelsaRio. All-users installs
    /// go under Program Files on Windows and to /opt/WelsaRio elsewhere. The path is recomputed on
    /// every read.
    /// </summary>
    public string InstallPath => !InstallForAllUsers
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Product)
        : OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Product)
            : "/opt/" + Product;

    /// <summary>
    /// Returns the key's text in the selected language's column. For example, Text("BtnNext") with
    /// pt-BR at index 1 gives "Avançar". An unknown key throws KeyNotFoundException.
    /// </summary>
    private string Text(string key) => Texts[key][AvailableLanguages.IndexOf(SelectedLanguage)];

    /// <summary>
    /// Runs on each change, including the constructor's first assignment.
    /// </summary>
    partial void OnSelectedLanguageChanged(LanguageOption value)
    {
        CultureInfo.CurrentUICulture = new CultureInfo(value.CultureName);
        Refresh();
    }

    // Re-picks the release notes in the chosen language and tells the view that every text changed.
    private void Refresh()
    {
        foreach (var entry in ChangelogItems)
        {
            entry.Title = Pick(entry.Titles, entry.Title);
            entry.Description = Pick(entry.Descriptions, entry.Description);
        }
        // An empty property name tells bindings that every property changed, so all labels,
        // MetadataStatus, VersionDisplay and the changelog are read again.
        OnPropertyChanged(string.Empty);
    }

    // Same order as DownloadService.GetLocalizedString: exact name, language prefix, en-US, first.
    private string Pick(Dictionary<string, string> texts, string current)
    {
        if (texts.Count == 0)
            return current;
        if (texts.TryGetValue(SelectedLanguage.CultureName, out var exact))
            return exact;
        // The prefix match ignores case and takes the first hit in dictionary order. For example,
        // with pt-BR selected and only pt-PT present, the pt-PT text is used.
        var prefix = SelectedLanguage.CultureName.Split('-')[0];
        foreach (var (name, text) in texts)
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return text;
        // Count was checked above, so First always finds an entry.
        return texts.TryGetValue("en-US", out var english) ? english : texts.Values.First();
    }

    private async Task LoadMetadataAsync()
    {
        IsLoadingMetadata = true;
        try
        {
            _release = await _downloadService.FetchMetadataAsync();
        }
        catch (Exception ex)
        {
            _metadataError = ex.Message;
        }
        // Cleared after both success and failure, so callers polling this flag see the check end.
        IsLoadingMetadata = false;
        // Gives the fetched notes texts in the current language and makes the view re-read the
        // version and changelog.
        Refresh();
    }

    [RelayCommand]
    private void Next() => CurrentStep = 1;

    [RelayCommand]
    private void Back() => CurrentStep = 0;

    [RelayCommand]
    private async Task InstallAsync()
    {
        // Switches to the installing page before the first await.
        CurrentStep = 2;
        IsIndeterminate = true;
        StatusMessage = string.Format(Text("Downloading"), 0);
        try
        {
            // Progress<T> captures the synchronization context when it is created, so reports run
            // on the UI thread when the command starts there.
            var file = await _downloadService.DownloadAsync(_release!.DownloadLink, _release.FileName,
                new Progress<double>(percent =>
                {
                    // The first report replaces the indeterminate bar with the percentage. The
                    // {0:0} format rounds, so 42.6 shows as 43%.
                    IsIndeterminate = false;
                    DownloadProgress = percent;
                    StatusMessage = string.Format(Text("Downloading"), percent);
                }));
            IsIndeterminate = true;
            StatusMessage = Text("Extracting");
            // Read once on the UI thread before extraction moves to the thread pool; overwrite
            // mode replaces files already present.
            var installPath = InstallPath;
            await Task.Run(() => ZipFile.ExtractToDirectory(file, installPath, true));
            HasError = false;
        }
        catch (Exception ex)
        {
            // Any download or extraction exception is shown to the user rather than rethrown.
            HasError = true;
            ErrorMessage = ex.Message;
        }
        CurrentStep = 3;
    }

    [RelayCommand]
    private void OpenApp()
    {
        // Starts WelsaRio.exe on Windows or WelsaRio elsewhere, with the install folder as working
        // directory, and then shuts the installer down.
        var app = Path.Combine(InstallPath, OperatingSystem.IsWindows() ? Product + ".exe" : Product);
        Process.Start(new ProcessStartInfo(app) { WorkingDirectory = InstallPath });
        CloseApp();
    }

    [RelayCommand]
    private void CloseApp() =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
}
