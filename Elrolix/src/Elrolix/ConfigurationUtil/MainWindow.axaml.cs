/*
 * Switches one content area between an agent status view, an application list and a process
 * details page, and updates the title, description and status texts to match. The first two views
 * are built once and reused. The details page is created on the first details request and then
 * reused with each new process id. The back button returns to the page the navigation list still
 * has selected.
 */
using System.Runtime.Versioning;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Elrolix.ConfigurationUtil.TabContent;

namespace Elrolix.ConfigurationUtil;

[SupportedOSPlatform("windows")]
public partial class MainWindow : Window
{
    private readonly AgentStatus _agentStatusView;
    private readonly IISSites _iisSitesView;
    /// <summary>
    /// Null until the first details request, then kept for later visits.
    /// </summary>
    private Details? _detailsView;

    public MainWindow()
    {
        InitializeComponent();

        _agentStatusView = new AgentStatus();
        _iisSitesView = new IISSites();
        _iisSitesView.ViewDetailsRequested += OnViewDetailsRequested;

        // The explicit load below shows the first page even if setting the index here does not
        // raise the selection handler.
        NavigationList.SelectedIndex = 0;
        LoadContentForTab(0);
    }

    private void NavigationList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // An index of -1 means nothing is selected, so the current page is kept.
        if (sender is ListBox listBox && listBox.SelectedIndex >= 0)
        {
            LoadContentForTab(listBox.SelectedIndex);
        }
    }

    private void LoadContentForTab(int tabIndex)
    {
        // Any other index matches no case and leaves the display unchanged.
        switch (tabIndex)
        {
            case 0:
                MainContent.Content = _agentStatusView;
                BackButton.IsVisible = false;
                PageTitleText.Text = "Agent overview";
                PageDescriptionText.Text = "Monitor the local Elrolix APM Agent and manage its Windows service.";
                StatusText.Text = "Agent overview";
                break;
            case 1:
                MainContent.Content = _iisSitesView;
                BackButton.IsVisible = false;
                PageTitleText.Text = "Applications";
                PageDescriptionText.Text = "Find running .NET applications and configure IIS profiling.";
                StatusText.Text = "Application discovery";
                break;
        }
    }

    private void OnViewDetailsRequested(object? sender, int processId)
    {
        // The navigation selection is not touched, so the back button returns to whichever tab is
        // still selected.
        _detailsView ??= new Details();
        _detailsView.ProcessId = processId;

        MainContent.Content = _detailsView;
        BackButton.IsVisible = true;
        PageTitleText.Text = "Process details";
        PageDescriptionText.Text = $"Runtime and profiler configuration for process {processId}.";
        StatusText.Text = $"Viewing process {processId}";
    }

    private void BackButton_Click(object? sender, RoutedEventArgs e)
    {
        // Repeats the cases of LoadContentForTab, so text changes made there must also be made
        // here.
        switch (NavigationList.SelectedIndex)
        {
            case 0:
                MainContent.Content = _agentStatusView;
                BackButton.IsVisible = false;
                PageTitleText.Text = "Agent overview";
                PageDescriptionText.Text = "Monitor the local Elrolix APM Agent and manage its Windows service.";
                StatusText.Text = "Agent overview";
                break;
            case 1:
                MainContent.Content = _iisSitesView;
                BackButton.IsVisible = false;
                PageTitleText.Text = "Applications";
                PageDescriptionText.Text = "Find running .NET applications and configure IIS profiling.";
                StatusText.Text = "Application discovery";
                break;
        }
    }
}
