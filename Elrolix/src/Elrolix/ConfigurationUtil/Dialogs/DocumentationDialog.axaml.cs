/*
 * Avalonia window with two buttons: one opens a fixed documentation page through the operating
 * system, the other closes the window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Diagnostics;

namespace Elrolix.ConfigurationUtil.Dialogs;

public partial class DocumentationDialog : Window
{
    public DocumentationDialog()
    {
        InitializeComponent();

        // Handlers are attached after InitializeComponent, which sets up the named button fields.
        OpenDocsButton.Click += OpenDocsButton_Click;
        CloseButton.Click += CloseButton_Click;
    }

    private void OpenDocsButton_Click(object? sender, RoutedEventArgs e)
    {
        var uri = new Uri("https://docs.example/documentation/product-guides/apm/introduction/");

        try
        {
            using (var process = new Process())
            {
                // Shell execution lets the operating system pick the program that opens the
                // address.
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.FileName = uri.AbsoluteUri;
                process.Start();
            }
        }
        catch (Exception ex)
        {
            // A failed launch is only written to the console, and the dialog stays open.
            Console.WriteLine("Failed to open URL: " + ex.Message);
        }
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
