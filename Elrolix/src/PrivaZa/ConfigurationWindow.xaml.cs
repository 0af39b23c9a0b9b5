/*
 * A modal dialog for editing an API key and a startup period. The caller sets both properties,
 * calls ShowDialog, and reads them back only when DialogResult is true. DialogResult becomes true
 * only when Save is pressed with a non-blank key.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PrivaZa
{
    /// <summary>
    /// Interaction logic for ConfigurationWindow.xaml.
    /// </summary>
    public partial class ConfigurationWindow
    {
        /// <summary>
        /// Matches any run of non-digit characters. NumberValidationTextBox uses it to reject typed
        /// text such as "a" or "-".
        /// </summary>
        private readonly Regex _numericValidationRegex = new Regex("[^0-9]+", RegexOptions.Compiled);

        public ConfigurationWindow()
        {
            InitializeComponent();
        }

        public string ApiKey
        {
            // Trimmed here, so "  abc " is returned as "abc".
            get { return ApiKeyTextBox.Text.Trim(); }
            set { ApiKeyTextBox.Text = value; }
        }

        public int StartupPeriod
        {
            get
            {
                int result;
                // Text that is empty, non-numeric or beyond int range, such as "99999999999",
                // makes TryParse fail, so the value 60 is returned instead.
                if (!int.TryParse(StartupPeriodTextBox.Text, out result)) return 60;
                return result;
            }
            set { StartupPeriodTextBox.Text = value.ToString(); }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only text counts as missing. The check blocks a key that the trimming
            // getter would turn into an empty string.
            if (string.IsNullOrWhiteSpace(ApiKeyTextBox.Text))
            {
                MessageBox.Show(this, "API Key must be specified.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                return;
            }

            DialogResult = true;
            Close();
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled to true cancels the input, so only digit-only text reaches the box.
            e.Handled = _numericValidationRegex.IsMatch(e.Text);
        }
    }
}
