/*
 * Defines an Avalonia window whose constructor builds its controls from the paired markup.
 */
using Avalonia.Controls;

namespace WelsaRio.Installer.Views;

public partial class InstallerWindow : Window
{
    public InstallerWindow()
    {
        InitializeComponent();
    }
}
