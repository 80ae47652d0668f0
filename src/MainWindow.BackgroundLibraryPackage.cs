/*
 * Defines the JSON shape of the persisted background library settings: a default background path
 * plus the list of library items. It is nested inside MainWindow and mapped to camel-case keys
 * through System.Text.Json attributes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using BriroLia.Models;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using WinColor = Windows.UI.Color;
using DrawingSize = System.Drawing.Size;
using Windows.Storage.Pickers;
namespace BriroLia;
public sealed partial class MainWindow : Window
{
    /// <summary>背景ライブラリ永続化（設定ファイル）。</summary>
    private sealed class BackgroundLibraryPackage
    {
        /// <summary>
        /// The empty-string initializer means a new package, or one read from JSON without this
        /// key, holds "" rather than null.
        /// </summary>
        [JsonPropertyName("defaultBackgroundPath")]
        public string DefaultBackgroundPath { get; set; } = "";

        /// <summary>
        /// The JSON key differs from the property name. The list starts empty, so callers can
        /// iterate or add without a null check when the key is absent.
        /// </summary>
        [JsonPropertyName("backgroundLibraryItems")]
        public List<BackgroundLibraryItem> Items { get; set; } = new();
    }
}
