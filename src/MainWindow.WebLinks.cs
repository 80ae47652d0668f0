/*
 * Handlers that send the user out of the app: to the product website, to the print debug log
 * folder in the file explorer, and to a license purchase page in the browser. Each is an async
 * void click handler that passes a URI or folder to Windows.System.Launcher and ignores whether
 * the launch succeeded. Only the purchase handler adds a step, a confirmation dialog shown when
 * the app runs packaged.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Windows.ApplicationModel;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Graphics.Display;
using Windows.Graphics.Printing;
using Windows.Management.Deployment;
using Windows.Media.Capture;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using Windows.UI.Input.Preview.Injection;
using Windows.UI.Text;
using WinRT.Interop;
using BriroLia.Device;
using BriroLia.Licensing;
using BriroLia.Models;
using BriroLia.NativeCore;

namespace BriroLia;

public sealed partial class MainWindow : Window
{
    private async void OpenBriroLiaWebsite_Click(object sender, RoutedEventArgs e) =>
        await Windows.System.Launcher.LaunchUriAsync(new Uri("https://brirolia.example"));

    /// <summary>
    /// Both parameters are nullable, so the handler can also be called directly from code with
    /// nulls.
    /// </summary>
    private async void OpenPrintDebugLogs_Click(object? sender, RoutedEventArgs? e)
    {
        // Creating the archive root first means the folder lookup below has a directory to find on
        // first use; CreateDirectory does nothing when it already exists.
        Directory.CreateDirectory(PrintDebugArchive.Root);
        var folder = await StorageFolder.GetFolderFromPathAsync(PrintDebugArchive.Root);
        await Windows.System.Launcher.LaunchFolderAsync(folder);
    }

    private async void BuyLicense_Click(object sender, RoutedEventArgs e)
    {
        // Packaged builds first explain that licenses are bought on the website rather than
        // through the Microsoft Store, while unpackaged builds go straight to the browser.
        if (AppPackage.IsPackaged)
        {
            // A WinUI ContentDialog needs a XamlRoot, taken here from the clicked element, so
            // sender must be a FrameworkElement.
            var confirm = new ContentDialog
            {
                XamlRoot = ((FrameworkElement)sender).XamlRoot,
                Title = T("License.storePurchaseTitle", "Buy a BriroLia License"),
                Content = new TextBlock
                {
                    Text = L10n.Text("License.storePurchaseMessage", "BriroLia licenses are sold by BriroLia on brirolia.example, not through the Microsoft Store. Payment is processed by {provider}. Continue to brirolia.example in your browser?", ("provider", "Square")),
                    TextWrapping = TextWrapping.Wrap
                },
                PrimaryButtonText = T("License.storePurchaseContinue", "Continue to brirolia.example"),
                CloseButtonText = T("Common.cancel", "Cancel"),
                DefaultButton = ContentDialogButton.Primary
            };
            // Cancel, Escape or any other dismissal returns something other than Primary and stops
            // before the browser opens.
            if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
        }
        await Windows.System.Launcher.LaunchUriAsync(new Uri("https://brirolia.example/store"));
    }
}
