/*
 * Removes the profiler from the IIS application that belongs to a given process, and can also
 * recycle its app pool. The caller passes the process id through SetProcessId before the dialog is
 * shown. Cancel closes with false and success closes with true. A failed result or an exception
 * leaves the window open with the error shown and the buttons enabled again.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Elrolix.ConfigurationUtil.IIS;

namespace Elrolix.ConfigurationUtil.Dialogs;

public partial class UnregisterDialog : Window
{
    /// <summary>
    /// Stays 0 until SetProcessId is called, and Unregister receives whatever value is stored.
    /// </summary>
    private int ProcessId { get; set; }

    public UnregisterDialog()
    {
        InitializeComponent();
    }

    public void SetProcessId(int processId)
    {
        ProcessId = processId;
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }

    private async void UnregisterButton_Click(object? sender, RoutedEventArgs e)
    {
        ErrorPanel.IsVisible = false;
        SetBusy(true, "Removing...");

        var recycleAppPool = RecycleAppPoolCheckBox.IsChecked == true;
        try
        {
            // Runs the manager call on a thread-pool thread so the window stays responsive, then
            // resumes on the UI thread before any control is touched.
            var result = await Task.Run(() => ConfigurationUtilServices.IisApplicationManager.Unregister(ProcessId, recycleAppPool));
            if (!result.Success)
            {
                Console.WriteLine("Failed to unregister profiler: " + result.Message);
                ShowError(result.Message);
                SetBusy(false, "Remove profiler");
                return;
            }

            if (recycleAppPool)
            {
                UnregisterButton.Content = "Waiting for app pool recycle...";
                // When a recycle was requested, the dialog waits a fixed three seconds before
                // closing, with both buttons still disabled.
                await Task.Delay(3000);
            }

            Close(true);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error unregistering profiler: " + ex.Message);
            ShowError("Could not update the IIS application. " + ex.Message);
            SetBusy(false, "Remove profiler");
        }
    }

    private void SetBusy(bool isBusy, string buttonText)
    {
        UnregisterButton.IsEnabled = !isBusy;
        CancelButton.IsEnabled = !isBusy;
        UnregisterButton.Content = buttonText;
    }

    private void ShowError(string message)
    {
        ErrorMessageText.Text = message;
        ErrorPanel.IsVisible = true;
    }
}
