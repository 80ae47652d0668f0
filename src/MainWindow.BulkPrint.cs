using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using BriroLia.Models;
using WinRT.Interop;
using Windows.Storage.Pickers;

namespace BriroLia;

public sealed partial class MainWindow : Window
{
    // Bulk print is one dialog, CmdBulkTemplatePrintAsync (MainWindow.Bulk) with its BulkPrintSession.
    private void BulkPrint_Click(object sender, RoutedEventArgs e) => _ = CmdBulkTemplatePrintAsync();

    /// <summary>
    /// One saved design picked in the Designs source, paired with the parsed document so it is read
    /// only once. Quantity starts at 1; a quantity of 0 keeps the row but leaves it out of
    /// BuildPlans().
    /// </summary>
    private sealed class BulkPrintSelection
    {
        public required Windows.Storage.StorageFile File { get; init; }
        public required SessionDto Document { get; init; }
        public int Quantity { get; set; } = 1;
    }

    /// <summary>
    /// The order must match the sourceBar items, because the selected index is cast straight to
    /// this enum.
    /// </summary>
    private enum BulkSource { None = -1, Designs, Template, AutoLayout }
}
