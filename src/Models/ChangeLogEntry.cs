/*
 * One release note: its type, its image link, and its titles and descriptions keyed by culture,
 * plus the observable Title and Description that the view model re-picks on a language change.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelsaRio.Installer.Models;

public partial class ChangeLogEntry : ObservableObject
{
    public string Type { get; set; } = "";
    public string ImageUrl { get; set; } = "";
    public Dictionary<string, string> Titles { get; } = [];
    public Dictionary<string, string> Descriptions { get; } = [];

    [ObservableProperty]
    private string _title = "";

    [ObservableProperty]
    private string _description = "";
}
