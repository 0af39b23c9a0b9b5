using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Win32;

namespace Elrolix.ConfigurationUtil.TabContent;

[SupportedOSPlatform("windows")]
public partial class AgentStatus : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// This hides the event inherited through the Avalonia control hierarchy, so the compiled
    /// bindings get notifications for the properties declared here.
    /// </summary>
    public new event PropertyChangedEventHandler? PropertyChanged;
    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Gets or sets the agent status text
    /// </summary>
    public string Status
    {
        get => _status;
        set
        {
            // The equality check skips redundant notifications when a refresh produces the same
            // text.
            if (_status != value)
            {
                _status = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Gets or sets whether data is loading
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (_isLoading != value)
            {
                _isLoading = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Gets or sets the agent version
    /// </summary>
    public string Version
    {
        get => _version;
        set
        {
            if (_version != value)
            {
                _version = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Gets or sets the service status
    /// </summary>
    public string ServiceStatus
    {
        get => _serviceStatus;
        set
        {
            if (_serviceStatus != value)
            {
                _serviceStatus = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Gets or sets the installation status
    /// </summary>
    public string InstallationStatus
    {
        get => _installationStatus;
        set
        {
            if (_installationStatus != value)
            {
                _installationStatus = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Gets or sets the status color for the main indicator
    /// </summary>
    public string StatusColor
    {
        get => _statusColor;
        set
        {
            if (_statusColor != value)
            {
                _statusColor = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Gets or sets the service status color
    /// </summary>
    public string ServiceColor
    {
        get => _serviceColor;
        set
        {
            if (_serviceColor != value)
            {
                _serviceColor = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Gets or sets the installation status color
    /// </summary>
    public string InstallationColor
    {
        get => _installationColor;
        set
        {
            if (_installationColor != value)
            {
                _installationColor = value;
                OnPropertyChanged();
            }
        }
    }

    private string _status = "Checking...";
    private string _version = "Unknown";
    private string _serviceStatus = "Unknown";
    private string _installationStatus = "Unknown";
    private string _statusColor = "#B5BED1";
    private string _serviceColor = "#B5BED1";
    private string _installationColor = "#B5BED1";
    private bool _isLoading = false;
    private bool _isServiceInstalled = false;
    private bool _isApiResponding = false;
    private bool _isRunning = false;
    private int? _processId;

    /// <summary>
    /// Gets or sets whether the agent is currently running
    /// </summary>
    public bool IsRunning
    {
        get => _isRunning;
        private set
        {
            if (_isRunning != value)
            {
                _isRunning = value;
                OnPropertyChanged();
                // Update button text directly
                ToggleAgentButton.Content = value ? "Stop Agent service" : "Start Agent service";
            }
        }
    }

    private const string ServiceName = "SyroRia";

    public AgentStatus()
    {
        InitializeComponent();
        DataContext = this;

        // Set the initial button state from the current service status
        UpdateButtonFromServiceStatus();

        // Load status when the control is attached to visual tree
        AttachedToVisualTree += async (s, e) =>
        {
            await LoadStatus();
        };

        // Add button handlers
        ToggleAgentButton.Click += async (s, e) => await ToggleAgent();
        DocumentationButton.Click += (s, e) => OpenDocumentation();
    }

    /// <summary>
    /// Load agent status information
    /// </summary>
    private async Task LoadStatus()
    {
        // IsLoading disables both Refresh and the toggle button through bindings, which prevents
        // overlapping loads from those buttons.
        IsLoading = true;
        
        try
        {
            // Update buttons immediately based on current service status
            UpdateButtonFromServiceStatus();
            
            // Check if service is installed
            _isServiceInstalled = IsServiceInstalled();

            // Check installation files
            CheckInstallationFiles();
            
            // Check service status
            CheckServiceStatus();

            // Check API status
            await CheckApiStatus();

            // Update overall status
            UpdateOverallStatus();

        }
        catch (Exception ex)
        {
            Status = "Error checking status";
            StatusColor = "#FF7185";
            Console.WriteLine($"Error loading agent status: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Check if the APM agent service is installed
    /// </summary>
    private bool IsServiceInstalled()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            // If reading the status doesn't throw, the service exists
            _ = sc.Status;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Check if agent installation files exist
    /// </summary>
    private void CheckInstallationFiles()
    {
        // First try to get the service's actual installation path from Windows registry
        if (_isServiceInstalled)
        {
            var servicePath = GetServiceExecutablePath();
            // A registry path that is returned but does not exist on disk is not treated as a
            // failure; it falls through to the fixed locations below.
            if (!string.IsNullOrEmpty(servicePath) && File.Exists(servicePath))
            {
                InstallationStatus = servicePath;
                InstallationColor = "#43D19E";
                return;
            }
        }
        
        // Fallback: common installation locations
        var commonPaths = new[]
        {
            @"C:\Program Files\Elrolix\Agent\SyroRia.exe",
            @"C:\Program Files (x86)\Elrolix\Agent\SyroRia.exe",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Elrolix", "Agent", "SyroRia.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Elrolix", "Agent", "SyroRia.exe")
        };

        // The first existing path wins in array order, so the hard-coded Program Files entries are
        // checked before the folders resolved from the environment.
        var foundPath = commonPaths.FirstOrDefault(File.Exists);
        if (foundPath != null)
        {
            InstallationStatus = foundPath;
            InstallationColor = "#43D19E";
        }
        else
        {
            InstallationStatus = "Installation files not found";
            InstallationColor = "#FF7185";
        }
    }

    /// <summary>
    /// Get the executable path from the service registry entry
    /// </summary>
    private string? GetServiceExecutablePath()
    {
        try
        {
            Console.WriteLine("Attempting to get service path for: " + ServiceName);
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{ServiceName}");
            if (key != null)
            {
                Console.WriteLine("Service registry key found");
                var imagePath = key.GetValue("ImagePath") as string;
                Console.WriteLine($"ImagePath value: {imagePath}");
                
                if (!string.IsNullOrEmpty(imagePath))
                {
                    // ImagePath can contain command line arguments and quotes
                    // Extract the executable path from the quoted or unquoted path
                    imagePath = imagePath.Trim('"');
                    // Trim('"') above has already removed any leading quote, so this StartsWith
                    // check is always false here and this branch runs whenever the path contains a
                    // space.
                    if (imagePath.Contains(' ') && !imagePath.StartsWith('"'))
                    {
                        // If there are spaces and no closing quote, take up to the first .exe
                        var exeIndex = imagePath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                        // The result is cut just after ".exe": for "C:\Program
                        // Files\Elrolix\Agent\SyroRia.exe --svc", exeIndex is 40 and the
                        // result is the first 44 characters. If there is no ".exe", the whole
                        // string is kept, arguments included.
                        if (exeIndex > 0)
                        {
                            imagePath = imagePath.Substring(0, exeIndex + 4);
                        }
                    }
                    else if (imagePath.Contains(' '))
                    {
                        // Split on spaces and take the first part (the executable path)
                        var parts = imagePath.Split(' ');
                        if (parts.Length > 0)
                        {
                            imagePath = parts[0].Trim('"');
                        }
                    }
                    
                    Console.WriteLine($"Parsed executable path: {imagePath}");
                    return imagePath;
                }
                else
                {
                    Console.WriteLine("ImagePath is null or empty");
                }
            }
            else
            {
                Console.WriteLine("Service registry key not found");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error getting service path: {ex.Message}");
        }
        
        return null;
    }

    /// <summary>
    /// Check the Windows service status
    /// </summary>
    private void CheckServiceStatus()
    {
        if (!_isServiceInstalled)
        {
            ServiceStatus = "Service not installed";
            ServiceColor = "#FF7185";
            return;
        }

        try
        {
            using var sc = new ServiceController(ServiceName);
            var status = sc.Status;
            ServiceStatus = status.ToString();
            // Status is read a second time here; the color can disagree with the text if the state
            // changes in between. Pending states share one color, and Stopped and Paused share
            // another.
            ServiceColor = sc.Status switch
            {
                ServiceControllerStatus.Running => "#43D19E",
                ServiceControllerStatus.Stopped => "#F6C760",
                ServiceControllerStatus.Paused => "#F6C760",
                ServiceControllerStatus.StartPending => "#8290FF",
                ServiceControllerStatus.StopPending => "#8290FF",
                ServiceControllerStatus.ContinuePending => "#8290FF",
                ServiceControllerStatus.PausePending => "#8290FF",
                _ => "#B5BED1"
            };
        }
        catch (Exception ex)
        {
            ServiceStatus = $"Error: {ex.Message}";
            ServiceColor = "#FF7185";
        }
    }

    // Use a shared HttpClient with socket handler to avoid port exhaustion
    private static readonly SocketsHttpHandler ClientHandler = new()
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(1)
    };

    /// <summary>
    /// Check if the agent API is responding
    /// </summary>
    private async Task CheckApiStatus()
    {
        try
        {
            // The handler is shared and static, so disposeHandler must stay false; disposing it
            // here would break every later status check.
            // Create keeps it false and adds the token the agent requires.
            using var httpClient = LocalAgentManagementClient.Create(ClientHandler);
            // Timeout applies to this client only. A hung agent fails the check after 5 seconds
            // and is reported as not responding.
            httpClient.Timeout = TimeSpan.FromSeconds(5);
            
            using var response = await httpClient.GetAsync("http://localhost:18100/status");
            
            if (response.IsSuccessStatusCode)
            {
                // If the JSON is malformed, ReadFromJsonAsync throws and the catch below treats it
                // as "not responding". A literal null body also falls through to the reset.
                var content = await response.Content.ReadFromJsonAsync<AgentStatusInfo>();
                if (content != null)
                {
                    Version = content.Version;
                    _processId = content.ProcessId;
                    
                    _isApiResponding = true;
                    return;
                }
            }
        }
        catch
        {
            // API not responding
        }

        // Every failure path reaches this reset, so stale Version and process id values never
        // survive a failed check.
        _isApiResponding = false;
        Version = "Unknown";
        _processId = null;
    }

    /// <summary>
    /// Update overall agent status
    /// </summary>
    private void UpdateOverallStatus()
    {
        // The service state is read again here rather than reused from CheckServiceStatus, so the
        // overall status can differ if the service changes state between the two reads.
        var isRunning = false;
        
        if (!_isServiceInstalled)
        {
            Status = "Service not installed";
            StatusColor = "#FF7185";
            isRunning = false;
        }
        else
        {
            try
            {
                using var sc = new ServiceController(ServiceName);
                isRunning = sc.Status == ServiceControllerStatus.Running;
                
                if (isRunning && _isApiResponding)
                {
                    Status = "Running";
                    StatusColor = "#43D19E";
                }
                else if (isRunning && !_isApiResponding)
                {
                    Status = "Service not responding";
                    StatusColor = "#F6C760";
                }
                else
                {
                    Status = "Service not running";
                    StatusColor = "#FF7185";
                }
            }
            catch
            {
                Status = "Unknown";
                StatusColor = "#B5BED1";
                isRunning = false;
            }
        }
        
        // Update button text directly (bypass property to ensure it works)
        _isRunning = isRunning;
        OnPropertyChanged(nameof(IsRunning));
        
        // Update button text directly if UI elements are initialized
        if (ToggleAgentButton != null)
        {
            ToggleAgentButton.Content = isRunning ? "Stop Agent service" : "Start Agent service";
        }
    }

    /// <summary>
    /// Update button state and text based on current service status
    /// </summary>
    private void UpdateButtonFromServiceStatus()
    {
        try
        {
            // Check if service is installed first
            if (!IsServiceInstalled())
            {
                // A missing service still leaves the button enabled showing "Start". ToggleAgent
                // then refuses it using _isServiceInstalled.
                ToggleAgentButton.Content = "Start Agent service";
                ToggleAgentButton.IsEnabled = true;
                return;
            }

            using var sc = new ServiceController(ServiceName);
            var isRunning = sc.Status == ServiceControllerStatus.Running;

            ToggleAgentButton.Content = isRunning ? "Stop Agent service" : "Start Agent service";
            ToggleAgentButton.IsEnabled = true;
            // The field is set without raising PropertyChanged. This runs from the constructor,
            // before any binding exists.
            _isRunning = isRunning;
        }
        catch
        {
            // Error checking status, default to Start Agent service state
            ToggleAgentButton.Content = "Start Agent service";
            ToggleAgentButton.IsEnabled = true;
            _isRunning = false;
        }
    }

    /// <summary>
    /// This is wired up from the XAML Click attribute. Exceptions are caught inside LoadStatus, so
    /// none escape this async void handler.
    /// </summary>
    private async void RefreshStatusButton_Click(object? sender, RoutedEventArgs e)
    {
        await LoadStatus();
    }

    /// <summary>
    /// Toggle agent (start/stop the service)
    /// </summary>
    private async Task ToggleAgent()
    {
        // _isServiceInstalled is only set by LoadStatus. Before the first load finishes it is
        // false, so a click then reports "not installed".
        if (!_isServiceInstalled)
        {
            Status = "Cannot start: Service not installed";
            StatusColor = "#FF7185";
            return;
        }

        IsLoading = true;

        try
        {
            // The direction comes from the cached running flag, not a fresh read. If the service
            // is in any other state, the checks below do nothing and only the reload runs.
            var shouldStart = !_isRunning;
            Status = shouldStart ? "Starting service..." : "Stopping service...";
            StatusColor = "#8290FF";

            // Control the Windows service
            await Task.Run(() =>
            {
                using var sc = new ServiceController(ServiceName);
                
                if (shouldStart)
                {
                    // Start the service
                    if (sc.Status == ServiceControllerStatus.Stopped)
                    {
                        sc.Start();
                        // WaitForStatus throws System.ServiceProcess.TimeoutException after 30
                        // seconds; the outer catch shows it as a failed service action.
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    }
                }
                else
                {
                    // Stop the service
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                }
            });

            // Wait a moment for API to respond if starting
            if (shouldStart)
            {
                // This gives the agent's HTTP endpoint time to come up after the service reports
                // Running, so the reload does not show "not responding" straight away.
                await Task.Delay(2000);
            }

            // Reload status
            await LoadStatus();
        }
        catch (Exception ex)
        {
            Status = $"Service action failed: {ex.Message}";
            StatusColor = "#FF7185";
            Console.WriteLine($"Error toggling agent service: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Open agent documentation
    /// </summary>
    private void OpenDocumentation()
    {
        try
        {
            var url = "https://docs.example/documentation/product-guides/apm/introduction/";
            
            // UseShellExecute is required to open a URL with the default browser; without it,
            // starting a URL as a file name throws.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error opening documentation: {ex.Message}");
        }
    }

    /// <summary>
    /// Status payload returned by the local agent API
    /// </summary>
    private class AgentStatusInfo
    {
        /// <summary>
        /// A missing "processId" field deserializes as 0, not null, so a 0 here cannot be told
        /// apart from an absent value.
        /// </summary>
        public int ProcessId { get; set; }
        public string Status { get; set; } = "Unknown";
        public string Version { get; set; } = "Unknown";
    }
}
