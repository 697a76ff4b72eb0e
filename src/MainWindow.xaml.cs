/*
 * A WPF wizard window that walks the user through agreement, components, install location,
 * installation and a final Done or Error page. The current page is kept in _page, and both footer
 * buttons act on it. ShowPage resets every panel and button, then sets up one page. The install
 * runs through InstallerEngine: status text is passed back to the window's thread, a progress bar
 * animates, and the install page stays up for a minimum time. Every close path sets _allowClose
 * before calling Close, and the Closing handler refuses any other close and any close during
 * installation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace Dorvarix.Studio.Installer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Wizard pages; the value held in _page decides what both footer buttons do.
    /// </summary>
    private enum InstallerPage
    {
        Agreement,
        Components,
        Directory,
        Installing,
        Done,
        Error
    }

    /// <summary>
    /// Supplies the default install path, runs InstallAsync and raises StatusChanged with text for
    /// the installing page.
    /// </summary>
    private readonly InstallerEngine _engine = new();
    private InstallerPage _page;
    /// <summary>
    /// True from the start of RunInstallAsync until it ends; it blocks re-entry, the close button,
    /// Escape and window closing.
    /// </summary>
    private bool _installing;
    /// <summary>
    /// Must be set before any Close call, or OnWindowClosing cancels it, so closes not routed
    /// through these handlers, such as Alt+F4, are refused.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Path returned by InstallAsync; stays null until an install succeeds, and the Done page
    /// launches it only if it is set.
    /// </summary>
    private string? _installedExecutable;
    private DoubleAnimation? _progressAnimation;
    /// <summary>
    /// Field initializers run before the constructor body, so these images are loaded before
    /// InitializeComponent.
    /// </summary>
    private readonly System.Windows.Media.Imaging.BitmapImage _spaceArtwork = LoadArtwork("dorvarix-space-basis.jpg");
    private readonly System.Windows.Media.Imaging.BitmapImage _planArtwork = LoadArtwork("dorvarix-plan-zoning.jpg");
    private readonly System.Windows.Media.Imaging.BitmapImage _renderArtwork = LoadArtwork("dorvarix-render.jpg");

    public MainWindow()
    {
        InitializeComponent();
        // The default path is filled in before the first page so the Directory page and the browse
        // dialog start from it.
        InstallPathTextBox.Text = _engine.GetPreferredInstallDirectory();
        // Dispatcher.Invoke runs the text update on the window's thread, so StatusChanged may be
        // raised from another thread.
        _engine.StatusChanged += (_, status) => Dispatcher.Invoke(() => InstallStatusText.Text = status);
        ShowPage(InstallerPage.Agreement);
    }

    private static System.Windows.Media.Imaging.BitmapImage LoadArtwork(string fileName)
    {
        var source = new System.Windows.Media.Imaging.BitmapImage();
        source.BeginInit();
        // OnLoad decodes the image during EndInit instead of on first render, and Freeze then
        // makes the bitmap read-only so it can be shared.
        source.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        // Pack URI to a resource under Assets in the application assembly.
        source.UriSource = new Uri("pack://application:,,,/Assets/" + fileName, UriKind.Absolute);
        source.EndInit();
        source.Freeze();
        return source;
    }

    private void ShowPage(InstallerPage page)
    {
        // Everything is reset to a common default first, so each case below only sets what
        // differs; the Error case keeps whatever artwork was last shown.
        _page = page;
        AgreementPanel.Visibility = Visibility.Collapsed;
        ComponentsPanel.Visibility = Visibility.Collapsed;
        DirectoryPanel.Visibility = Visibility.Collapsed;
        InstallingPanel.Visibility = Visibility.Collapsed;
        DonePanel.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Collapsed;
        PrimaryButton.Visibility = Visibility.Visible;
        SecondaryButton.Visibility = Visibility.Visible;
        SecondaryButton.IsEnabled = true;
        PrimaryButton.Width = 160;
        SecondaryButton.Width = 132;
        TitleText.FontSize = 31;
        CloseButton.IsEnabled = true;

        switch (page)
        {
            case InstallerPage.Agreement:
                StepText.Text = "1 / 5";
                TitleText.Text = "DORVARIX Studio 설치";
                ArtworkImage.Source = _spaceArtwork;
                AgreementPanel.Visibility = Visibility.Visible;
                PrimaryButton.Content = "계속";
                // Both buttons follow the checkbox on entry as well, so coming back to this page
                // keeps an earlier acceptance.
                PrimaryButton.IsEnabled = AgreementCheckBox.IsChecked == true;
                // On this page the secondary button jumps straight to the Directory page, passing
                // over Components.
                SecondaryButton.Content = "설치 위치";
                SecondaryButton.IsEnabled = AgreementCheckBox.IsChecked == true;
                break;
            case InstallerPage.Components:
                StepText.Text = "2 / 5";
                TitleText.Text = "설치 구성";
                ArtworkImage.Source = _planArtwork;
                ComponentsPanel.Visibility = Visibility.Visible;
                PrimaryButton.Content = "계속";
                PrimaryButton.IsEnabled = true;
                SecondaryButton.Content = "뒤로";
                break;
            case InstallerPage.Directory:
                StepText.Text = "3 / 5";
                TitleText.Text = "설치 위치";
                ArtworkImage.Source = _planArtwork;
                DirectoryPanel.Visibility = Visibility.Visible;
                PrimaryButton.Content = "설치";
                PrimaryButton.IsEnabled = true;
                SecondaryButton.Content = "뒤로";
                break;
            case InstallerPage.Installing:
                StepText.Text = "4 / 5";
                TitleText.Text = "DORVARIX Studio 설치 중";
                ArtworkImage.Source = _renderArtwork;
                InstallingPanel.Visibility = Visibility.Visible;
                // Footer buttons are hidden and the close button disabled while installing, so the
                // wizard cannot be left mid-install.
                PrimaryButton.Visibility = Visibility.Collapsed;
                SecondaryButton.Visibility = Visibility.Collapsed;
                CloseButton.IsEnabled = false;
                StartProgressAnimation();
                break;
            case InstallerPage.Done:
                StepText.Text = "5 / 5";
                TitleText.Text = "DORVARIX Studio가 준비되었습니다";
                TitleText.FontSize = 28;
                ArtworkImage.Source = _renderArtwork;
                DonePanel.Visibility = Visibility.Visible;
                PrimaryButton.Content = "DORVARIX Studio 실행";
                PrimaryButton.Width = 210;
                PrimaryButton.IsEnabled = true;
                SecondaryButton.Content = "닫기";
                SecondaryButton.Width = 98;
                break;
            case InstallerPage.Error:
                StepText.Text = "설치 중단";
                TitleText.Text = "설치를 완료하지 못했습니다";
                TitleText.FontSize = 28;
                ErrorPanel.Visibility = Visibility.Visible;
                PrimaryButton.Content = "다시 시도";
                PrimaryButton.IsEnabled = true;
                SecondaryButton.Content = "닫기";
                CloseButton.IsEnabled = true;
                break;
        }
    }

    private void OnAgreementChanged(object sender, RoutedEventArgs e)
    {
        // Checkbox changes on other pages are ignored, since ShowPage sets the buttons there.
        if (_page == InstallerPage.Agreement)
        {
            var accepted = AgreementCheckBox.IsChecked == true;
            PrimaryButton.IsEnabled = accepted;
            SecondaryButton.IsEnabled = accepted;
        }
    }

    /// <summary>
    /// This is an async void event handler; failures in the install itself are caught inside
    /// RunInstallAsync.
    /// </summary>
    private async void OnPrimaryClick(object sender, RoutedEventArgs e)
    {
        switch (_page)
        {
            case InstallerPage.Agreement:
                ShowPage(InstallerPage.Components);
                break;
            case InstallerPage.Components:
                ShowPage(InstallerPage.Directory);
                break;
            case InstallerPage.Directory:
            // On the Error page the primary button retries the install with the current path and
            // shortcut choice.
            case InstallerPage.Error:
                await RunInstallAsync();
                break;
            case InstallerPage.Done:
                try
                {
                    // If launching throws, the window stays open and shows the Error page with the
                    // message.
                    if (_installedExecutable is not null)
                    {
                        InstallerEngine.LaunchInstalledApplication(_installedExecutable);
                    }
                    _allowClose = true;
                    Close();
                }
                catch (Exception ex)
                {
                    ErrorText.Text = ex.Message;
                    ShowPage(InstallerPage.Error);
                }
                break;
        }
    }

    private void OnSecondaryClick(object sender, RoutedEventArgs e)
    {
        switch (_page)
        {
            case InstallerPage.Agreement:
                ShowPage(InstallerPage.Directory);
                break;
            case InstallerPage.Components:
                ShowPage(InstallerPage.Agreement);
                break;
            case InstallerPage.Directory:
                ShowPage(InstallerPage.Components);
                break;
            case InstallerPage.Done:
            case InstallerPage.Error:
                _allowClose = true;
                Close();
                break;
        }
    }

    private async Task RunInstallAsync()
    {
        // Prevents a second install from starting while one is already running.
        if (_installing) return;
        _installing = true;
        // Timing starts before the install so the minimum display time below counts the install
        // itself.
        var progressStopwatch = Stopwatch.StartNew();
        PrimaryButton.IsEnabled = false;
        ErrorText.Text = string.Empty;
        ShowPage(InstallerPage.Installing);
        try
        {
            // The text box value is passed as is, and no cancellation token is given.
            _installedExecutable = await _engine.InstallAsync(InstallPathTextBox.Text, ShortcutCheckBox.IsChecked == true, System.Threading.CancellationToken.None);
            // Give the restrained progress treatment a full, readable pass before switching pages.
            var minimumDuration = TimeSpan.FromMilliseconds(2200);
            // Example: an install that takes 500 ms waits a further 1700 ms; one that takes 3 s
            // does not wait.
            if (progressStopwatch.Elapsed < minimumDuration)
            {
                await Task.Delay(minimumDuration - progressStopwatch.Elapsed);
            }
            StopProgressAnimation(completed: true);
            ShowPage(InstallerPage.Done);
        }
        catch (Exception ex)
        {
            // On failure the bar is emptied rather than filled, and the exception message is shown
            // on the Error page.
            StopProgressAnimation(completed: false);
            ErrorText.Text = ex.Message;
            ShowPage(InstallerPage.Error);
        }
        finally
        {
            // Cleared after both success and failure so a retry and closing work again.
            _installing = false;
        }
    }

    private void StartProgressAnimation()
    {
        // An 82-wide segment slides from X 0 to 308 (390 minus 82) and back, 1.25 s each way,
        // until it is stopped.
        ProgressFill.Width = 82;
        ProgressTransform.X = 0;
        _progressAnimation = new DoubleAnimation
        {
            From = 0,
            To = 390 - 82,
            Duration = TimeSpan.FromSeconds(1.25),
            RepeatBehavior = RepeatBehavior.Forever,
            AutoReverse = true
        };
        ProgressTransform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, _progressAnimation);
    }

    private void StopProgressAnimation(bool completed)
    {
        // Passing null removes the running animation so the X value set next takes effect.
        ProgressTransform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
        ProgressTransform.X = 0;
        // The fill is set to the full 390 width on success and emptied on failure.
        ProgressFill.Width = completed ? 390 : 0;
    }

    private void OnBrowseClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "DORVARIX Studio 설치 위치",
            InitialDirectory = Directory.Exists(InstallPathTextBox.Text)
                ? InstallPathTextBox.Text
                : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Multiselect = false
        };
        if (dialog.ShowDialog(this) == true)
        {
            // Trailing separators are trimmed so GetFileName returns the last folder name rather
            // than an empty string. Picking D:\Apps gives D:\Apps\DORVARIX Studio. A folder
            // already named "dorvarix studio" (in any letter case) is used as is.
            var leaf = Path.GetFileName(dialog.FolderName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            InstallPathTextBox.Text = string.Equals(leaf, "DORVARIX Studio", StringComparison.OrdinalIgnoreCase)
                ? dialog.FolderName
                : Path.Combine(dialog.FolderName, "DORVARIX Studio");
        }
    }

    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is only valid while the left button is held down.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        if (_installing) return;
        _allowClose = true;
        Close();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && !_installing)
        {
            _allowClose = true;
            Close();
        }
    }

    private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Cancels during an install even when _allowClose is set, and cancels any close that did
        // not set it.
        if (_installing || !_allowClose)
        {
            e.Cancel = true;
        }
    }
}
