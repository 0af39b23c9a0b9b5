/*
 * Shows the applications found by a process scan in a grid, lets the user filter them, and opens
 * dialogs to register or unregister a row. When the control is first attached to the visual tree,
 * LoadDataAsync runs the scan on a background thread and stores the full result in _allSites.
 * ApplyFilters then rebuilds the bound _sites collection from that list and refreshes the summary
 * text. ShowContent and HasItems are computed values, so the code that changes their inputs raises
 * their change notifications by hand. The row and toolbar buttons either rescan after a dialog
 * reports a change or raise ViewDetailsRequested.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MsBox.Avalonia;
using Elrolix.ConfigurationUtil.Dialogs;
using Elrolix.ConfigurationUtil.ProcessDetection;

namespace Elrolix.ConfigurationUtil.TabContent;

public partial class IISSites : UserControl
{
    public static readonly DirectProperty<IISSites, bool> HideNonWebProperty =
        AvaloniaProperty.RegisterDirect<IISSites, bool>(
            nameof(HideNonWeb),
            owner => owner.HideNonWeb,
            (owner, value) => owner.HideNonWeb = value);

    public static readonly DirectProperty<IISSites, bool> HasErrorProperty =
        AvaloniaProperty.RegisterDirect<IISSites, bool>(nameof(HasError), o => o.HasError, (o, v) => o.HasError = v);

    public static readonly DirectProperty<IISSites, string> ErrorMessageProperty =
        AvaloniaProperty.RegisterDirect<IISSites, string>(nameof(ErrorMessage), o => o.ErrorMessage,
            (o, v) => o.ErrorMessage = v);

    public static readonly DirectProperty<IISSites, string> SearchTextProperty =
        AvaloniaProperty.RegisterDirect<IISSites, string>(nameof(SearchText), o => o.SearchText,
            (o, v) => o.SearchText = v);

    public static readonly DirectProperty<IISSites, string> ResultSummaryProperty =
        AvaloniaProperty.RegisterDirect<IISSites, string>(nameof(ResultSummary), o => o.ResultSummary);

    public static readonly DirectProperty<IISSites, bool> HasItemsProperty =
        AvaloniaProperty.RegisterDirect<IISSites, bool>(nameof(HasItems), o => o.HasItems);

    /// <summary>
    /// Unlike the other properties this is a styled property, and only its CLR setter re-announces
    /// ShowContent.
    /// </summary>
    public static readonly StyledProperty<bool> IsLoadingProperty =
        AvaloniaProperty.Register<IISSites, bool>(nameof(IsLoading));

    public static readonly DirectProperty<IISSites, bool> ShowContentProperty =
        AvaloniaProperty.RegisterDirect<IISSites, bool>(nameof(ShowContent), o => o.ShowContent);

    /// <summary>
    /// _sites is the visible subset bound to the grid, while _allSites keeps the whole scan result;
    /// every filter pass rebuilds _sites from _allSites.
    /// </summary>
    private readonly ObservableCollection<App> _sites = [];
    private readonly List<App> _allSites = [];
    private bool _hideNonWeb = true;
    private bool _hasError;
    private string _errorMessage = string.Empty;
    private string _searchText = string.Empty;
    /// <summary>
    /// Shown until the first UpdateResultSummary call replaces it.
    /// </summary>
    private string _resultSummary = "Loading applications...";
    /// <summary>
    /// Set on first attach, so detaching and re-attaching the control does not start another scan.
    /// </summary>
    private bool _hasLoaded;

    /// <summary>
    /// The argument is the Id of the row whose View button was clicked.
    /// </summary>
    public event EventHandler<int>? ViewDetailsRequested;

    public bool IsLoading
    {
        get => GetValue(IsLoadingProperty);
        set
        {
            SetValue(IsLoadingProperty, value);
            var before = ShowContent;
            RaisePropertyChanged(ShowContentProperty, before, ShowContent);
        }
    }

    public bool HideNonWeb
    {
        get => _hideNonWeb;
        set
        {
            // SetAndRaise returns true only when the value actually changed, so an unchanged
            // assignment does not refilter.
            if (SetAndRaise(HideNonWebProperty, ref _hideNonWeb, value))
            {
                ApplyFilters();
            }
        }
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null is stored as an empty string, so ApplyFilters can call Trim without a null
            // check.
            if (SetAndRaise(SearchTextProperty, ref _searchText, value ?? string.Empty))
            {
                ApplyFilters();
            }
        }
    }

    public bool HasError
    {
        get => _hasError;
        private set
        {
            // Captured before the change because ShowContent is derived from _hasError.
            var before = ShowContent;
            if (SetAndRaise(HasErrorProperty, ref _hasError, value))
            {
                RaisePropertyChanged(ShowContentProperty, before, ShowContent);
            }
        }
    }

    public bool ShowContent => !IsLoading && !HasError;


    /// <summary>
    /// Computed from _sites, so code that changes _sites must read it before the change and raise
    /// the notification itself.
    /// </summary>
    public bool HasItems => _sites.Count > 0;

    public string ResultSummary
    {
        get => _resultSummary;
        private set => SetAndRaise(ResultSummaryProperty, ref _resultSummary, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set => SetAndRaise(ErrorMessageProperty, ref _errorMessage, value);
    }

    public IISSites()
    {
        InitializeComponent();
        SitesGrid.ItemsSource = _sites;
        DataContext = this;

        AttachedToVisualTree += async (_, _) =>
        {
            if (_hasLoaded)
            {
                return;
            }

            _hasLoaded = true;
            await LoadDataAsync();
        };
    }

    private async Task LoadDataAsync([CallerMemberName] string caller = "")
    {
        Console.WriteLine(caller);
        try
        {
            Console.WriteLine("begin loading");
            IsLoading = true;
            HasError = false;

            // Both lists are emptied and announced before the scan, so stale rows vanish while
            // loading and the summary reads "0 applications shown".
            _allSites.Clear();
            var before = HasItems;
            _sites.Clear();
            RaisePropertyChanged(HasItemsProperty, before, HasItems);
            UpdateResultSummary();

            // The scan runs on the thread pool so the UI thread is not blocked; the code after the
            // await then fills _allSites.
            var processes = await Task.Run(() =>
                ConfigurationUtilServices.ProcessDiscovery.ScanAllProcesses());
            foreach (var site in processes)
            {
                _allSites.Add(site);
            }

            // Applies the current HideNonWeb and SearchText values to the fresh results.
            ApplyFilters();
        }
        catch (Exception ex)
        {
            // Any failure leaves both lists empty and shows a generic message; the exception text
            // is written only to the console.
            HasError = true;
            ErrorMessage = "An unexpected error occurred while discovering processes.";
            Console.WriteLine($"Unexpected error: {ex.Message}");
        }
        finally
        {
            Console.WriteLine("done loading");
            // In finally, so the loading state is cleared whether the scan succeeded or threw.
            IsLoading = false;
        }
    }

    private async void RefreshButton_Click(object? sender, RoutedEventArgs e)
    {
        await LoadDataAsync();
    }

    private async void RetryButton_Click(object? sender, RoutedEventArgs e)
    {
        await LoadDataAsync();
    }

    private async void OpenIisConfigurationButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Builds the path Windows\System32\inetsrv\config\applicationHost.config and checks
            // that the file exists before starting Explorer.
            var windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.IsNullOrWhiteSpace(windowsDirectory))
            {
                throw new DirectoryNotFoundException("The Windows directory could not be determined.");
            }

            var configurationPath = Path.Combine(windowsDirectory, "System32", "inetsrv", "config", "applicationHost.config");

            if (!File.Exists(configurationPath))
            {
                throw new FileNotFoundException(
                    "The IIS applicationHost.config file could not be found.",
                    configurationPath);
            }

            var explorerPath = Path.Combine(windowsDirectory, "explorer.exe");
            // The /select argument opens the containing folder with the file highlighted. A null
            // return from Process.Start is turned into an exception so it reaches the same error
            // dialog.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = explorerPath,
                Arguments = $"/select,\"{configurationPath}\"",
                UseShellExecute = true
            }) ?? throw new InvalidOperationException("Windows Explorer could not be started.");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to open the IIS configuration: {ex.Message}");

            // Every failure, including a missing Windows directory or config file, ends up in this
            // error box.
            var box = MessageBoxManager.GetMessageBoxStandard(
                "Elrolix APM",
                $"Could not open the IIS applicationHost.config location.\n\n{ex.Message}",
                MsBox.Avalonia.Enums.ButtonEnum.Ok,
                MsBox.Avalonia.Enums.Icon.Error);

            // The box is modal to the owning window when the control is hosted in a Window;
            // otherwise it opens as a standalone window.
            if (TopLevel.GetTopLevel(this) is Window owner)
            {
                await box.ShowWindowDialogAsync(owner);
            }
            else
            {
                await box.ShowWindowAsync();
            }
        }
    }

    private void ApplyFilters()
    {
        var before = HasItems;
        // The filters compose lazily: the web-only filter applies first, then the search, and
        // nothing is evaluated until the loop below.
        var sites = _allSites.AsEnumerable();
        if (HideNonWeb)
        {
            sites = sites.Where(site => site.IsWeb);
        }

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var search = SearchText.Trim();
            // A case-insensitive substring match on any of four fields. For example, the search
            // "12" matches a process with Id 4123 through Id.ToString(), and "core" matches a
            // FrameworkType containing "Core".
            sites = sites.Where(site =>
                site.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                || site.Id.ToString().Contains(search, StringComparison.OrdinalIgnoreCase)
                || site.DotNetVersion.Contains(search, StringComparison.OrdinalIgnoreCase)
                || site.FrameworkType.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        // The same collection instance is cleared and refilled, so the grid's ItemsSource binding
        // stays valid.
        _sites.Clear();
        foreach (var site in sites)
        {
            _sites.Add(site);
        }

        RaisePropertyChanged(HasItemsProperty, before, HasItems);
        UpdateResultSummary();
    }

    private void UpdateResultSummary()
    {
        // For example, 1 row gives "1 application shown", and 0 or 3 rows give "0 applications
        // shown" or "3 applications shown".
        var noun = _sites.Count == 1 ? "application" : "applications";
        ResultSummary = $"{_sites.Count} {noun} shown";
    }


    /// <summary>
    /// Shared by every row; the button's DataContext is that row's App. Non-web rows do nothing,
    /// web rows outside IIS get the documentation dialog, and IIS rows get the unregister dialog if
    /// profiled or the API key dialog if not.
    /// </summary>
    private async void RegisterButton_Click(object? sender, RoutedEventArgs e)
    {
        Console.WriteLine("RegisterButton_Click called");

        if (sender is not Button button)
        {
            Console.WriteLine("Sender is not a button");
            return;
        }

        if (button.DataContext is not App site)
        {
            Console.WriteLine("DataContext is not a discovered application");
            return;
        }

        Console.WriteLine(
            $"RegisterButton_Click - Name: {site.Name}, IsWeb: {site.IsWeb}, IsIIS: {site.IsIIS}, IsProfiled: {site.IsProfiled}");
        Console.WriteLine($"Button content: {button.Content}");

        if (site.IsWeb)
        {
            Console.WriteLine("IsWeb is true");
            if (site.IsIIS)
            {
                Console.WriteLine("IsIIS is true");
                if (site.IsProfiled)
                {
                    Console.WriteLine("IsProfiled is true, showing unregister confirmation dialog");


                    var dialog = new UnregisterDialog
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        ShowInTaskbar = false
                    };

                    dialog.SetProcessId(site.Id);

                    // The list is reloaded only when the dialog returns true; a false or null
                    // result leaves it unchanged.
                    if (await dialog.ShowDialog<bool?>((Window)TopLevel.GetTopLevel(this)!) ==
                        true)
                    {
                        await LoadDataAsync();
                    }
                }
                else
                {
                    Console.WriteLine("IsProfiled is false, showing API key dialog for registration");

                    var dialog = new ApiKeyDialog
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        ShowInTaskbar = false
                    };

                    dialog.SetProcessId(site.Id);

                    // This dialog returns no value, so success is read from its Succeeded property
                    // after it closes.
                    await dialog.ShowDialog((Window)TopLevel.GetTopLevel(this)!);

                    if (dialog.Succeeded)
                    {
                        await LoadDataAsync();
                    }
                }
            }
            else
            {
                Console.WriteLine("IsIIS is false, showing documentation dialog");
                var dialog = new DocumentationDialog
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ShowInTaskbar = false
                };

                // Nothing is reloaded after the documentation dialog because it changes no
                // profiling state.
                await dialog.ShowDialog((Window)TopLevel.GetTopLevel(this)!);
            }
        }
        else
        {
            Console.WriteLine("IsWeb is false");
        }
    }

    private void ViewButton_Click(object? sender, RoutedEventArgs e)
    {
        // The pattern checks both that the sender is a Button and that its row data is an App
        // before raising the event.
        if (sender is Button { DataContext: App site })
        {
            ViewDetailsRequested?.Invoke(this, site.Id);
        }
    }
}
