using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace BriroLia.Views
{
    /// <summary>
    /// Shows an announcement or a bundled text file (licence notices, release notes) in a plain
    /// ContentDialog on the window's XamlRoot. Markdown is shown as its source text.
    /// </summary>
    public static class AnnouncementDialog
    {
        public static Task ShowMarkdownAsync(Window owner, string title, string markdown) =>
            ShowAsync(owner, title, markdown, null);

        public static Task ShowTextAsync(Window owner, string title, string text) =>
            ShowAsync(owner, title, text, new FontFamily("Consolas"));

        private static async Task ShowAsync(Window owner, string title, string text, FontFamily? font)
        {
            var body = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
            if (font is not null) body.FontFamily = font;
            var dialog = new ContentDialog
            {
                Title = title,
                Content = new ScrollViewer { Content = body, MaxHeight = 480 },
                CloseButtonText = L10n.Text("Common.close", "Close"),
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = owner.Content.XamlRoot,
            };
            await dialog.ShowAsync();
        }
    }
}
