using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BriroLia;

/// <summary>Dialogs of the license settings.</summary>
internal static class LicenseDialogs
{
    /// <summary>
    /// A confirmation: title, a wrapped message, and a primary and a secondary button, each in the
    /// given style.
    /// </summary>
    internal sealed partial class MessageDialogEx : ContentDialog
    {
        public MessageDialogEx(string title, string body, XamlRoot xamlRoot, string primary, string secondary,
            Style? primaryStyle = null, Style? secondaryStyle = null)
        {
            XamlRoot = xamlRoot;
            Title = title;
            Content = new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap };
            PrimaryButtonText = primary;
            SecondaryButtonText = secondary;
            DefaultButton = ContentDialogButton.Secondary;
            if (primaryStyle is not null) PrimaryButtonStyle = primaryStyle;
            if (secondaryStyle is not null) SecondaryButtonStyle = secondaryStyle;
        }
    }
}
