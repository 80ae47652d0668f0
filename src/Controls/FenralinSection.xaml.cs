/*
 * Shows a titled, collapsible block whose body is shown or hidden by tapping its header, and
 * remembers each block's expanded flag across runs in one JSON dictionary shared by all instances.
 * Changing Title updates the upper-cased label and looks that title up in the dictionary. Changing
 * IsExpanded redraws the body, chevron and indicator, then writes the whole dictionary back. The
 * dictionary is read from disk once per process into a static cache guarded by a single lock. A
 * non-empty SectionKey lets the header be dragged, carrying the key as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using WinRT.Interop;
using Microsoft.UI.Windowing;
using Windows.Foundation;
using Microsoft.UI.Xaml.Hosting;

namespace BriroLia.Controls
{
    /// Collapsible section header with a left-edge state indicator.
    /// Expanded state is persisted per section title in
    /// %LOCALAPPDATA%\BriroLia\inspector-sections.json.
    [ContentProperty(Name = "Body")]
    public sealed partial class FenralinSection : UserControl
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string),
                typeof(FenralinSection), new PropertyMetadata("", OnTitleChanged));

        public static readonly DependencyProperty SectionKeyProperty = DependencyProperty.Register(nameof(SectionKey), typeof(string),
                typeof(FenralinSection), new PropertyMetadata("", OnSectionKeyChanged));

        public static readonly DependencyProperty BodyProperty = DependencyProperty.Register(nameof(Body), typeof(object),
                typeof(FenralinSection), new PropertyMetadata(null));

        public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register(nameof(IsExpanded), typeof(bool),
                typeof(FenralinSection), new PropertyMetadata(true, OnExpandedChanged));

        // Set by the inspector's XAML (a short category word, and a key naming the panel's first
        // section); nothing reads them yet.
        public static readonly DependencyProperty EyebrowProperty = DependencyProperty.Register(nameof(Eyebrow), typeof(string),
                typeof(FenralinSection), new PropertyMetadata(""));

        public static readonly DependencyProperty SampleKeyProperty = DependencyProperty.Register(nameof(SampleKey), typeof(string),
                typeof(FenralinSection), new PropertyMetadata(""));

        public string Eyebrow
        {
            get => (string)GetValue(EyebrowProperty);
            set => SetValue(EyebrowProperty, value);
        }

        public string SampleKey
        {
            get => (string)GetValue(SampleKeyProperty);
            set => SetValue(SampleKeyProperty, value);
        }

        /// <summary>
        /// Shared by every instance and filled on first use by LoadSectionState; saves update this
        /// same dictionary before writing it out, so later loads in this process see every earlier
        /// save without rereading the file.
        /// </summary>
        private static Dictionary<string, bool>? SectionStateCache;


        public FenralinSection()
        {
            InitializeComponent();


            // IsExpanded defaults to true and its callback fires only on a change, so without this
            // step the visuals would never be applied to a section that stays expanded; CanDrag is
            // refreshed here for the same reason.
            Loaded += (_, _) =>
            {
                ApplyExpanded(animate: false);
                ApplyReorderability();
            };
        }

        // ---- Public properties ----

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        private static void OnTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var s = (FenralinSection)d;
            // Only the label is upper-cased; StorageKey uses Title as given, so "Layout" and
            // "LAYOUT" are stored as separate entries.
            s.TitleLabel.Text = ((string?)e.NewValue ?? "").ToUpperInvariant();
            // Restores the saved flag for the new title; a differing value sets IsExpanded, whose
            // callback saves again inside the same lock, which does not block because Monitor
            // locks are re-entrant on one thread.
            s.LoadExpandedState();
        }

        // Stable identity for drag&drop reordering. Independent from Title because titles
        // are shown with ToUpperInvariant and can contain any language. Sections without a
        // SectionKey are not reorderable.
        public string SectionKey
        {
            get => (string)GetValue(SectionKeyProperty);
            set => SetValue(SectionKeyProperty, value);
        }

        private static void OnSectionKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            => ((FenralinSection)d).ApplyReorderability();

        private void ApplyReorderability()
        {
            // A null or empty key turns dragging off; Header_DragStarting also cancels any drag
            // that starts without a key.
            bool reorderable = !string.IsNullOrEmpty(SectionKey);

            if (HeaderHost != null)
                HeaderHost.CanDrag = reorderable;
        }

        // Raised when a drag starts on HeaderHost.
        public event TypedEventHandler<FenralinSection, object?>? SectionDragStarting;

        /// <summary>
        /// The key goes into the package as plain text with a Move operation so a drop handler can
        /// tell which section moved; subscribers receive these same DragStartingEventArgs as the
        /// object argument.
        /// </summary>
        private void Header_DragStarting(UIElement sender, DragStartingEventArgs args)
        {
            if (string.IsNullOrEmpty(SectionKey))
            {
                args.Cancel = true;
                return;
            }

            args.Data.RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
            args.Data.SetText(SectionKey);
            SectionDragStarting?.Invoke(this, args);
        }

        public object? Body
        {
            get => GetValue(BodyProperty);
            set => SetValue(BodyProperty, value);
        }

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        private static void OnExpandedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var s = (FenralinSection)d;

            s.ApplyExpanded(animate: true);
            s.SaveExpandedState();
        }

        // ---- Interaction ----

        private void Header_Tapped(object sender, TappedRoutedEventArgs e)
        {
            IsExpanded = !IsExpanded;
        }

        private void ApplyExpanded(bool animate)
        {
            // Collapsed removes the body from layout, so the sections below move up instead of
            // leaving blank space.
            BodyContainer.Visibility = IsExpanded ? Visibility.Visible : Visibility.Collapsed;
            // The chevron sits at a quarter turn (90 degrees) while expanded and at 0 while
            // collapsed.
            ChevronRotate.Angle = IsExpanded ? 90 : 0;

            // The indicator takes the yellow brush when expanded and the soft magenta one when
            // collapsed, both fetched from application resources on each call.
            Indicator.Background = IsExpanded
                ? (Brush)Application.Current.Resources["AhAcidYellowBrush"]
                : (Brush)Application.Current.Resources["AhMagentaSoftBrush"];
        }

        // ---- Persistence ----

        private string StorageKey => "InspectorSection.expanded." + Title;

        private static string SectionStatePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BriroLia", "inspector-sections.json");

        private void LoadExpandedState()
        {
            // Every read and write of the shared cache and the file goes through SectionStateLock.
            lock (SectionStateLock)
            {
                var state = LoadSectionState();
                // A title with no stored entry keeps its current value, so a new section starts
                // expanded.
                if (state.TryGetValue(StorageKey, out bool expanded))
                    IsExpanded = expanded;
            }
        }

        private void SaveExpandedState()
        {
            lock (SectionStateLock)
            {
                // Updates this title's entry in the cached map and serializes the entire map, e.g.
                // {"InspectorSection.expanded.Layout":false}, so one file holds every section's
                // flag.
                var state = LoadSectionState();
                state[StorageKey] = IsExpanded;
                AtomicFile.WriteAllText(SectionStatePath, JsonSerializer.Serialize(state));
            }
        }

        private static readonly object SectionStateLock = new object();

        private static Dictionary<string, bool> LoadSectionState()
        {
            // Once the cache is set it is returned as is, so the file is read at most once per
            // process.
            if (SectionStateCache != null)
                return SectionStateCache;

            try
            {
                if (File.Exists(SectionStatePath))
                {
                    // A file holding JSON null deserializes to null and is replaced with an empty
                    // dictionary.
                    SectionStateCache = JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(SectionStatePath))
                                        ?? new Dictionary<string, bool>();
                    return SectionStateCache;
                }
            }
            catch { }

            // Reached for a missing file or when reading or parsing throws; the error is
            // swallowed, states start empty, and the next save writes a file holding only entries
            // saved from then on.
            SectionStateCache = new Dictionary<string, bool>();
            return SectionStateCache;
        }
    }
}
