/*
 * Builds the sticker panel's data templates at runtime by parsing XAML strings with XamlReader.
 * The group template embeds the thumbnail markup as its ItemsRepeater item template, so thumbnails
 * look the same in both places. Tag="{Binding}" attaches each bound item to its element.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;

namespace BriroLia;

public sealed partial class MainWindow
{
    /// <summary>
    /// Declared as the default namespace on each template root. Without it, XamlReader cannot
    /// resolve Border, Image and the other element names to WinUI types.
    /// </summary>
    private const string XamlPresentationNamespace = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

    /// <summary>サムネイル 1 件分の表示（<see cref="BriroLia.Models.StickerItem"/>）。</summary>
    private const string StickerThumbTemplateBody =
        "<Border Tag=\"{Binding}\" BorderBrush=\"{Binding ThumbBorderBrush}\" BorderThickness=\"{Binding ThumbBorderThickness}\">" +
            "<Image Tag=\"{Binding}\"/>" +
        "</Border>";

    /// <summary>グループ 1 件分の表示（<see cref="BriroLia.Models.StickerGroupItem"/>）。見出しと折りたたみ可能なサムネイル一覧。</summary>
    private const string StickerGroupTemplateBody =
        "<StackPanel Tag=\"{Binding}\">" +
            "<Border Tag=\"{Binding}\">" +
                "<StackPanel Orientation=\"Horizontal\">" +
                    "<FontIcon Glyph=\"{Binding ChevronGlyph}\"/>" +
                    "<TextBlock Text=\"{Binding CountLabel}\"/>" +
                    "<TextBlock Text=\"{Binding Name}\"/>" +
                "</StackPanel>" +
            "</Border>" +
            "<ItemsRepeater ItemsSource=\"{Binding Stickers, Mode=OneTime}\" Visibility=\"{Binding ContentVisibility}\">" +
                "<ItemsRepeater.ItemTemplate>" +
                    "<DataTemplate>" + StickerThumbTemplateBody + "</DataTemplate>" +
                "</ItemsRepeater.ItemTemplate>" +
            "</ItemsRepeater>" +
            "<Border Visibility=\"{Binding ContentVisibility}\"/>" +
        "</StackPanel>";

    /// <summary>
    /// Each call parses the string again and returns a new DataTemplate instance.
    /// </summary>
    private static DataTemplate CreateStickerThumbTemplate() =>
        (DataTemplate)XamlReader.Load("<DataTemplate xmlns=\"" + XamlPresentationNamespace + "\">" + StickerThumbTemplateBody + "</DataTemplate>");

    private static DataTemplate CreateStickerGroupTemplate() =>
        (DataTemplate)XamlReader.Load("<DataTemplate xmlns=\"" + XamlPresentationNamespace + "\">" + StickerGroupTemplateBody + "</DataTemplate>");
}
