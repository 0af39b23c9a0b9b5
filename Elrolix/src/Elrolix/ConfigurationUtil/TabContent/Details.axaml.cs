using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;


namespace Elrolix.ConfigurationUtil.TabContent
{
    public partial class Details : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        private int _processId;
        private ProcessDetection.ProcessDetails.Detail? _processInfo;
  private bool _isLoading = false;
  private bool _hasError = false;

  // PropertyChanged event for data binding
  public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

  // Helper method to raise PropertyChanged events
  protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
  {
      PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
  }

    // Basic Info
    public string ProcessName => _processInfo?.ProcessName ?? string.Empty;
    public string WorkingDirectory => _processInfo?.WorkingDirectory ?? string.Empty;
    public string DotNetVersion => _processInfo?.DotNetVersion ?? string.Empty;
    public string FrameworkType => _processInfo?.FrameworkType ?? string.Empty;
    public string Runtime => _processInfo?.Framework ?? string.Empty;
    public string IsWeb => (_processInfo?.IsWeb == true) ? "Yes" : "No";
    
    // IIS Info
    public string AppName => _processInfo?.IISName ?? string.Empty;
    public string AppPool => _processInfo?.AppPoolName ?? string.Empty;
    public string Identity => _processInfo?.AppPoolIdentity ?? string.Empty;
    public string IdentityType => _processInfo?.AppPoolIdentityType ?? string.Empty;
    public string Is32Bit => (_processInfo?.Is32Bit == true) ? "Enabled" : "Disabled";
    public string ManagedRuntimeVersion => _processInfo?.ManagedRuntimeVersion ?? string.Empty;
    public string ProfilingStatus => (_processInfo?.IsProfiled == true) ? "Profiler Attached" : "Not Profiling";
    public string ProfilingColor => (_processInfo?.IsProfiled == true) ? "#43D19E" : "#F6C760";
    public string ProfilerLocation => _processInfo?.ProfilerLocation ?? string.Empty;

    // Environment Info
    public Dictionary<string, Dictionary<string, string>> EnvironmentVariables => _processInfo?.EnvironmentVariables ?? new Dictionary<string, Dictionary<string, string>>();
    public List<string> EnvironmentWarnings => _processInfo?.EnvironmentVariableWarnings ?? new List<string>();
    public bool HasEnvironmentVariables => EnvironmentVariables.Count > 0;
    public bool HasEnvironmentWarnings => EnvironmentWarnings.Count > 0;

    // IIS Info Display
    public bool HasIisInfo => _processInfo?.IsIIS == true;

      public bool IsLoading
      {
          get => _isLoading;
          private set
          {
              if (_isLoading != value)
              {
                  _isLoading = value;
                  OnPropertyChanged();
                  OnPropertyChanged(nameof(ShowContent)); // Update dependent property
              }
          }
      }

      public bool HasError
      {
          get => _hasError;
          private set
          {
              if (_hasError != value)
              {
                  _hasError = value;
                  OnPropertyChanged();
                  OnPropertyChanged(nameof(ShowContent)); // Update dependent property
              }
          }
      }

      private string _errorMessage = string.Empty;
      public string ErrorMessage
      {
          get => _errorMessage;
          private set
          {
              if (_errorMessage != value)
              {
                  _errorMessage = value;
                  OnPropertyChanged();
              }
          }
      }

      // Property that determines when to show the main content
      public bool ShowContent => !IsLoading && !HasError;

      public static readonly DirectProperty<Details, int> ProcessIdProperty =
                  AvaloniaProperty.RegisterDirect<Details, int>(nameof(ProcessId), o => o.ProcessId, (o, v) => o.ProcessId = v);


      public int ProcessId
      {
          get => _processId;
          set
          {
              SetAndRaise(ProcessIdProperty, ref _processId, value);
              if (value > 0)
              {
                  // Load on every open, also of the same process, so a change made since shows
                  LoadProcessDetails();
              }
          }
      }

      public Details()
      {
          InitializeComponent();

          DataContext = this;
      }

      private async Task LoadProcessDetails()
      {
          // Show loading indicator
          IsLoading = true;
          HasError = false;
          
          try
          {
              _processInfo = await LoadDetails(ProcessId);
              
              if (_processInfo == null)
              {
                  // Process information couldn't be loaded
                   HasError = true;
                   ErrorMessage = "The process may have stopped running before its details could be read.";
                  return;
              }
              
              // Update UI properties
              OnPropertyChanged(nameof(ProcessName));
              OnPropertyChanged(nameof(WorkingDirectory));
              OnPropertyChanged(nameof(DotNetVersion));
              OnPropertyChanged(nameof(FrameworkType));
              OnPropertyChanged(nameof(Runtime));
              OnPropertyChanged(nameof(IsWeb));
              OnPropertyChanged(nameof(AppName));
              OnPropertyChanged(nameof(AppPool));
              OnPropertyChanged(nameof(Identity));
              OnPropertyChanged(nameof(IdentityType));
              OnPropertyChanged(nameof(Is32Bit));
              OnPropertyChanged(nameof(ManagedRuntimeVersion));
              OnPropertyChanged(nameof(ProfilingStatus));
              OnPropertyChanged(nameof(ProfilingColor));
              OnPropertyChanged(nameof(ProfilerLocation));
              OnPropertyChanged(nameof(EnvironmentVariables));
              OnPropertyChanged(nameof(EnvironmentWarnings));
              OnPropertyChanged(nameof(HasEnvironmentVariables));
              OnPropertyChanged(nameof(HasEnvironmentWarnings));
              OnPropertyChanged(nameof(HasIisInfo));
          }
          catch (Exception ex)
          {
              // Show error message
              HasError = true;
              ErrorMessage = "The process details could not be read. Try again while the process is running.";
              
              // Log error
              Console.WriteLine($"Error loading process details: {ex.Message}");
          }
          finally
          {
              // Hide loading indicator
              IsLoading = false;
          }
      }

      private async void RetryButton_Click(object sender, RoutedEventArgs e)
      {
          await LoadProcessDetails();
      }

      [SuppressMessage("Major Code Smell", "S1172:Unused method parameters should be removed", Justification = "Async method maintains consistent API with other load methods")]
      private static Task<ProcessDetection.ProcessDetails.Detail> LoadDetails(int processId)
      {
          // Load process details in background thread
          return Task.Run(() =>
          {
              return ConfigurationUtilServices.ProcessDetails.GetProcessDetail(processId);
          });
      }
    }
}
