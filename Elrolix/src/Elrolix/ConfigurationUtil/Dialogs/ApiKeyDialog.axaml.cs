/*
 * Modal dialog that reads an API key and registers the profiler for one IIS process, closing with
 * true on success. Callers must call SetProcessId before the user clicks OK, or ProcessId stays 0
 * when passed to the registration. Registration runs on a background task while both buttons are
 * disabled. Failures and exceptions show their message in the error panel and re-enable the
 * buttons so the user can retry.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Elrolix.ConfigurationUtil.IIS;
using System.Threading.Tasks;

namespace Elrolix.ConfigurationUtil.Dialogs
{
    public partial class ApiKeyDialog : Window
    {
        public bool Succeeded { get; private set; }

        private int ProcessId { get; set; }

        public ApiKeyDialog()
        {
            InitializeComponent();
            Opened += (_, _) => ApiKeyTextBox.Focus();
        }

        public void SetProcessId(int processId)
        {
            ProcessId = processId;
        }

        private async void OkButton_Click(object sender, RoutedEventArgs e)
        {
            var apiKey = ApiKeyTextBox.Text?.Trim();
            // Trim runs first, so a key made only of spaces is rejected, and a null Text arrives
            // here as null.
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                ShowError("Enter an API key before registering the profiler.");
                ApiKeyTextBox.Focus();
                return;
            }

            ErrorPanel.IsVisible = false;
            SetBusy(true, "Registering...");

            // IsChecked is nullable, so null counts as unchecked.
            var recycleAppPool = RecycleAppPoolCheckBox.IsChecked == true;
            try
            {
                // Task.Run keeps the window responsive, and exceptions thrown inside come back
                // through the await to the catch below.
                var result = await Task.Run(() =>
                    ConfigurationUtilServices.IisApplicationManager.Register(ProcessId, apiKey, true, recycleAppPool));

                if (!result.Success)
                {
                    Console.WriteLine("Failed to register profiler: " + result.Message);
                    ShowError(result.Message);
                    SetBusy(false, "Register profiler");
                    return;
                }

                if (recycleAppPool)
                {
                    OkButton.Content = "Waiting for app pool recycle...";
                    // The buttons stay disabled during this fixed three-second wait before the
                    // dialog closes.
                    await Task.Delay(3000);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error registering API key: " + ex.Message);
                ShowError($"Could not configure the IIS application. {ex.Message}");
                SetBusy(false, "Register profiler");
                return;
            }

            // Only reached on success, which is reported both through Succeeded and the true
            // dialog result.
            ApiKeyTextBox.Text = string.Empty;
            Succeeded = true;
            Close(true);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close(false);
        }

        private void SetBusy(bool isBusy, string buttonText)
        {
            OkButton.IsEnabled = !isBusy;
            CancelButton.IsEnabled = !isBusy;
            OkButton.Content = buttonText;
        }

        private void ShowError(string message)
        {
            ErrorMessageText.Text = message;
            ErrorPanel.IsVisible = true;
        }
    }
}
