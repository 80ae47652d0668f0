/*
 * Opens a fixed support web page in the system's default handler when the bug-report button is
 * clicked.
 */
using System;
using Microsoft.UI.Xaml;

namespace BriroLia;

    public sealed partial class MainWindow : Window
    {
        private async void ReportBugButton_Click(object sender, RoutedEventArgs e)
        {
            // The returned success flag is not checked, so a failed launch is not reported.
            await Windows.System.Launcher.LaunchUriAsync(new Uri("https://cutter-support.example/support"));
        }
    }
