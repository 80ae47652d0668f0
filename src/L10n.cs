/*
 * Looks up localized UI strings in per-locale JSON catalogs and pushes them onto WinUI controls
 * through attached properties. Catalogs for the supported locales are read once, on the first
 * lookup, and aliases are flattened into plain key-to-text maps. Text resolves a key in the
 * requested locale, then in English, then returns the caller's default. Each key property's change
 * handler fetches the string, applies the Case property and writes the result to the matching
 * control property. Changing Case re-runs the handlers for the keys that support it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BriroLia;

public static class L10n
{
    /// <summary>
    /// Shape of a catalog file: a top-level strings object mapping each key to an entry,
    /// deserialized with case-insensitive property names.
    /// </summary>
    private sealed class CatalogFile
    {
        public Dictionary<string, CatalogEntry>? Strings { get; set; }
    }

    /// <summary>
    /// An entry carries either literal text or the key of another entry to copy; when both are
    /// present, Value takes precedence.
    /// </summary>
    private sealed class CatalogEntry
    {
        public string? Value { get; set; }
        public string? AliasOf { get; set; }
    }

    /// <summary>
    /// Only these locales are loaded or accepted by NormalizeLocale; any other language maps to en.
    /// </summary>
    private static readonly string[] SupportedLocales = ["en", "it", "es", "fr", "de", "zh-Hans", "ko", "ja"];
    /// <summary>
    /// Lazy, so the catalogs are read from disk only once, on the first Text call, and shared by
    /// every later lookup; the outer key is the locale and the inner map holds resolved text.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>> Values = new(Load);

    /// <summary>
    /// The field keyword caches the registration, so each attached property is registered on first
    /// access and reused after that; every key property defaults to null, which its handler
    /// ignores.
    /// </summary>
    public static DependencyProperty TextKeyProperty => field ??=
        DependencyProperty.RegisterAttached("TextKey", typeof(string), typeof(L10n), new PropertyMetadata(null, OnTextKeyChanged));
    public static DependencyProperty ContentKeyProperty => field ??=
        DependencyProperty.RegisterAttached("ContentKey", typeof(string), typeof(L10n), new PropertyMetadata(null, OnContentKeyChanged));
    public static DependencyProperty HeaderKeyProperty => field ??=
        DependencyProperty.RegisterAttached("HeaderKey", typeof(string), typeof(L10n), new PropertyMetadata(null, OnHeaderKeyChanged));
    public static DependencyProperty PlaceholderKeyProperty => field ??=
        DependencyProperty.RegisterAttached("PlaceholderKey", typeof(string), typeof(L10n), new PropertyMetadata(null, OnPlaceholderKeyChanged));
    public static DependencyProperty ToolTipKeyProperty => field ??=
        DependencyProperty.RegisterAttached("ToolTipKey", typeof(string), typeof(L10n), new PropertyMetadata(null, OnToolTipKeyChanged));
    public static DependencyProperty TitleKeyProperty => field ??=
        DependencyProperty.RegisterAttached("TitleKey", typeof(string), typeof(L10n), new PropertyMetadata(null, OnTitleKeyChanged));
    public static DependencyProperty SubtitleKeyProperty => field ??=
        DependencyProperty.RegisterAttached("SubtitleKey", typeof(string), typeof(L10n), new PropertyMetadata(null, OnSubtitleKeyChanged));
    public static DependencyProperty PrimaryButtonKeyProperty => field ??=
        DependencyProperty.RegisterAttached("PrimaryButtonKey", typeof(string), typeof(L10n), new PropertyMetadata(null, OnPrimaryButtonKeyChanged));
    public static DependencyProperty SecondaryButtonKeyProperty => field ??=
        DependencyProperty.RegisterAttached("SecondaryButtonKey", typeof(string), typeof(L10n), new PropertyMetadata(null, OnSecondaryButtonKeyChanged));
    public static DependencyProperty CloseButtonKeyProperty => field ??=
        DependencyProperty.RegisterAttached("CloseButtonKey", typeof(string), typeof(L10n), new PropertyMetadata(null, OnCloseButtonKeyChanged));
    /// <summary>
    /// Case selects upper, lower, sentence or title casing for the text this class writes onto the
    /// same object; any other value leaves the text unchanged.
    /// </summary>
    public static DependencyProperty CaseProperty => field ??=
        DependencyProperty.RegisterAttached("Case", typeof(string), typeof(L10n), new PropertyMetadata(null, OnCaseChanged));

    /// <summary>
    /// The locale is resolved on each call, so a changed language preference affects later lookups;
    /// texts already written by the attached-property handlers are not refreshed here.
    /// </summary>
    public static string Text(string key, string defaultValue) => Text(key, defaultValue, ResolvedLocale());

    /// <summary>
    /// A locale whose catalog failed to load behaves as if every key were missing, so lookups go to
    /// English and then to defaultValue.
    /// </summary>
    public static string Text(string key, string defaultValue, string locale)
    {
        var normalized = NormalizeLocale(locale);
        if (Values.Value.TryGetValue(normalized, out var localeValues) && localeValues.TryGetValue(key, out var value))
            return value;
        if (Values.Value.TryGetValue("en", out var english) && english.TryGetValue(key, out value))
            return value;
        return defaultValue;
    }

    /// <summary>
    /// Placeholders take the form {Name} and are replaced in array order using the current culture,
    /// so a later replacement also acts on text inserted by an earlier one. Example: the template
    /// "{n} copies" with ("n", 3) gives "3 copies", and a null value becomes an empty string.
    /// </summary>
    public static string Text(string key, string defaultValue, params (string Name, object? Value)[] replacements)
    {
        var value = Text(key, defaultValue);
        foreach (var replacement in replacements)
            value = value.Replace("{" + replacement.Name + "}", Convert.ToString(replacement.Value, CultureInfo.CurrentCulture));
        return value;
    }

    public static string Text(string key, string defaultValue, string locale, params (string Name, object? Value)[] replacements)
    {
        var value = Text(key, defaultValue, locale);
        foreach (var replacement in replacements)
            value = value.Replace("{" + replacement.Name + "}", Convert.ToString(replacement.Value, CultureInfo.CurrentCulture));
        return value;
    }

    /// <summary>
    /// The preference defaults to the stored app language. The value system, in any letter case,
    /// defers to systemLocale or the current UI culture, and the result always passes through
    /// NormalizeLocale.
    /// </summary>
    public static string ResolvedLocale(string? preference = null, string? systemLocale = null)
    {
        preference ??= AppPreferences.AppLanguage;
        return string.Equals(preference, "system", StringComparison.OrdinalIgnoreCase)
            ? NormalizeLocale(systemLocale ?? CultureInfo.CurrentUICulture.Name)
            : NormalizeLocale(preference);
    }

    public static string NormalizeLocale(string? locale)
    {
        // Underscores become hyphens so that forms like de_DE split like hyphenated tags; null
        // becomes an empty string.
        var value = (locale ?? "").Replace('_', '-');
        // Every tag starting with zh, including zh-Hant or zh-TW, maps to the simplified catalog.
        if (value.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            return "zh-Hans";
        // Only the language segment is kept. de-DE gives de; pt-BR gives pt, which is unsupported
        // and so becomes en; an empty or all-hyphen input yields no segment and also becomes en.
        // The segment is returned as written, not in the casing used in SupportedLocales.
        var language = value.Split('-', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "en";
        return SupportedLocales.Contains(language, StringComparer.OrdinalIgnoreCase) ? language : "en";
    }

    /// <summary>
    /// Standard attached-property accessors; reading them triggers the lazy registration above.
    /// </summary>
    public static string GetTextKey(DependencyObject obj) => (string)obj.GetValue(TextKeyProperty);
    public static void SetTextKey(DependencyObject obj, string value) => obj.SetValue(TextKeyProperty, value);
    public static string GetContentKey(DependencyObject obj) => (string)obj.GetValue(ContentKeyProperty);
    public static void SetContentKey(DependencyObject obj, string value) => obj.SetValue(ContentKeyProperty, value);
    public static string GetHeaderKey(DependencyObject obj) => (string)obj.GetValue(HeaderKeyProperty);
    public static void SetHeaderKey(DependencyObject obj, string value) => obj.SetValue(HeaderKeyProperty, value);
    public static string GetPlaceholderKey(DependencyObject obj) => (string)obj.GetValue(PlaceholderKeyProperty);
    public static void SetPlaceholderKey(DependencyObject obj, string value) => obj.SetValue(PlaceholderKeyProperty, value);
    public static string GetToolTipKey(DependencyObject obj) => (string)obj.GetValue(ToolTipKeyProperty);
    public static void SetToolTipKey(DependencyObject obj, string value) => obj.SetValue(ToolTipKeyProperty, value);
    public static string GetTitleKey(DependencyObject obj) => (string)obj.GetValue(TitleKeyProperty);
    public static void SetTitleKey(DependencyObject obj, string value) => obj.SetValue(TitleKeyProperty, value);
    public static string GetSubtitleKey(DependencyObject obj) => (string)obj.GetValue(SubtitleKeyProperty);
    public static void SetSubtitleKey(DependencyObject obj, string value) => obj.SetValue(SubtitleKeyProperty, value);
    public static string GetPrimaryButtonKey(DependencyObject obj) => (string)obj.GetValue(PrimaryButtonKeyProperty);
    public static void SetPrimaryButtonKey(DependencyObject obj, string value) => obj.SetValue(PrimaryButtonKeyProperty, value);
    public static string GetSecondaryButtonKey(DependencyObject obj) => (string)obj.GetValue(SecondaryButtonKeyProperty);
    public static void SetSecondaryButtonKey(DependencyObject obj, string value) => obj.SetValue(SecondaryButtonKeyProperty, value);
    public static string GetCloseButtonKey(DependencyObject obj) => (string)obj.GetValue(CloseButtonKeyProperty);
    public static void SetCloseButtonKey(DependencyObject obj, string value) => obj.SetValue(CloseButtonKeyProperty, value);
    public static string GetCase(DependencyObject obj) => (string)obj.GetValue(CaseProperty);
    public static void SetCase(DependencyObject obj, string value) => obj.SetValue(CaseProperty, value);

    private static void OnTextKeyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        // Null, empty or whitespace keys are ignored, so clearing a key leaves the last text in
        // place.
        if (args.NewValue is not string key || string.IsNullOrWhiteSpace(key)) return;
        ApplyText(obj, key);
    }

    /// <summary>
    /// The key itself is the fallback text, so a key missing from every catalog shows up visibly on
    /// the control. ToggleMenuFlyoutItem is matched before MenuFlyoutItem because it derives from
    /// it; types not listed are left untouched.
    /// </summary>
    private static void ApplyText(DependencyObject obj, string key)
    {
        var value = ApplyCase(obj, Text(key, key));
        switch (obj)
        {
            case TextBlock text:
                text.Text = value;
                break;
            case ToggleMenuFlyoutItem toggle:
                toggle.Text = value;
                break;
            case MenuFlyoutItem item:
                item.Text = value;
                break;
            case MenuFlyoutSubItem subItem:
                subItem.Text = value;
                break;
        }
    }

    private static void OnContentKeyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        if (args.NewValue is not string key || string.IsNullOrWhiteSpace(key)) return;
        ApplyContent(obj, key);
    }

    private static void ApplyContent(DependencyObject obj, string key)
    {
        if (obj is ContentControl content) content.Content = ApplyCase(obj, Text(key, key));
    }

    private static void OnHeaderKeyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        if (args.NewValue is not string key || string.IsNullOrWhiteSpace(key)) return;
        ApplyHeader(obj, key);
    }

    private static void ApplyHeader(DependencyObject obj, string key)
    {
        var value = ApplyCase(obj, Text(key, key));
        switch (obj)
        {
            case TextBox textBox:
                textBox.Header = value;
                break;
            case PasswordBox passwordBox:
                passwordBox.Header = value;
                break;
        }
    }

    private static void OnPlaceholderKeyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        if (args.NewValue is not string key || string.IsNullOrWhiteSpace(key)) return;
        ApplyPlaceholder(obj, key);
    }

    private static void ApplyPlaceholder(DependencyObject obj, string key)
    {
        var value = ApplyCase(obj, Text(key, key));
        switch (obj)
        {
            case TextBox textBox:
                textBox.PlaceholderText = value;
                break;
            case PasswordBox passwordBox:
                passwordBox.PlaceholderText = value;
                break;
            case ComboBox comboBox:
                comboBox.PlaceholderText = value;
                break;
        }
    }

    private static void OnToolTipKeyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        if (args.NewValue is not string key || string.IsNullOrWhiteSpace(key)) return;
        ToolTipService.SetToolTip(obj, ApplyCase(obj, Text(key, key)));
    }

    private static void OnTitleKeyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        if (args.NewValue is not string key || string.IsNullOrWhiteSpace(key)) return;
        var value = ApplyCase(obj, Text(key, key));
        switch (obj)
        {
            case ContentDialog dialog:
                dialog.Title = value;
                break;
            case MenuBarItem item:
                item.Title = value;
                break;
            // Besides the platform dialog and menu bar item, the app's own section and inspector
            // header controls expose a Title that receives the same cased text.
            case Controls.FenralinSection section:
                section.Title = value;
                break;
            case Controls.InspectorContextHeader header:
                header.Title = value;
                break;
        }
    }

    private static void OnSubtitleKeyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        // Subtitle and the three dialog button keys apply only to their single supported control
        // type and are skipped on any other object.
        if (args.NewValue is string key && !string.IsNullOrWhiteSpace(key) && obj is Controls.InspectorContextHeader header)
            header.Subtitle = ApplyCase(obj, Text(key, key));
    }

    private static void OnPrimaryButtonKeyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        if (args.NewValue is string key && !string.IsNullOrWhiteSpace(key) && obj is ContentDialog dialog)
            dialog.PrimaryButtonText = ApplyCase(obj, Text(key, key));
    }

    private static void OnSecondaryButtonKeyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        if (args.NewValue is string key && !string.IsNullOrWhiteSpace(key) && obj is ContentDialog dialog)
            dialog.SecondaryButtonText = ApplyCase(obj, Text(key, key));
    }

    private static void OnCloseButtonKeyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        if (args.NewValue is string key && !string.IsNullOrWhiteSpace(key) && obj is ContentDialog dialog)
            dialog.CloseButtonText = ApplyCase(obj, Text(key, key));
    }

    /// <summary>
    /// Re-applies the text, content, header, placeholder and tooltip keys so that a Case set after
    /// them still takes effect. Title, subtitle and dialog button texts are not re-applied here and
    /// keep the casing in force when their key was set.
    /// </summary>
    private static void OnCaseChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        if (GetTextKey(obj) is { Length: > 0 } textKey) ApplyText(obj, textKey);
        if (GetContentKey(obj) is { Length: > 0 } contentKey) ApplyContent(obj, contentKey);
        if (GetHeaderKey(obj) is { Length: > 0 } headerKey) ApplyHeader(obj, headerKey);
        if (GetPlaceholderKey(obj) is { Length: > 0 } placeholderKey) ApplyPlaceholder(obj, placeholderKey);
        if (GetToolTipKey(obj) is { Length: > 0 } toolTipKey)
            ToolTipService.SetToolTip(obj, ApplyCase(obj, Text(toolTipKey, toolTipKey)));
    }

    private static string ApplyCase(DependencyObject obj, string value)
    {
        // The Case value is matched case-insensitively. Title casing lowercases first because
        // ToTitleCase leaves fully uppercase words unchanged; PRINT QUEUE becomes Print Queue
        // instead of staying as it was.
        return GetCase(obj)?.ToLowerInvariant() switch
        {
            "upper" => value.ToUpper(CultureInfo.CurrentCulture),
            "lower" => value.ToLower(CultureInfo.CurrentCulture),
            "sentence" => ToSentenceCase(value),
            "title" => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(value.ToLower(CultureInfo.CurrentCulture)),
            _ => value,
        };
    }

    /// <summary>
    /// Lowercases the whole string and capitalizes only its first character, so HELLO World becomes
    /// Hello world; empty or null input is returned as is.
    /// </summary>
    private static string ToSentenceCase(string value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        var lower = value.ToLower(CultureInfo.CurrentCulture);
        return char.ToUpper(lower[0], CultureInfo.CurrentCulture) + lower[1..];
    }

    /// <summary>
    /// For each supported locale, the candidate paths are tried in order and the first readable
    /// file with a strings object wins. Locales with no usable file are absent from the result, and
    /// Text then falls back to English.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Load()
    {
        var result = new Dictionary<string, IReadOnlyDictionary<string, string>>();
        foreach (var locale in SupportedLocales)
        {
            foreach (var path in CandidatePaths(locale))
            {
                if (!File.Exists(path)) continue;
                try
                {
                    using var stream = File.OpenRead(path);
                    var catalog = JsonSerializer.Deserialize<CatalogFile>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (catalog?.Strings is null) continue;
                    result[locale] = Resolve(catalog.Strings);
                    break;
                }
                catch
                {
                    // Missing/broken translations must never prevent startup.
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Resolves every key, sharing the values map as a cache so that a target reached from several
    /// aliases is resolved only once.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Resolve(Dictionary<string, CatalogEntry> strings)
    {
        var values = new Dictionary<string, string>();
        foreach (var key in strings.Keys) Resolve(key, strings, values);
        return values;
    }

    /// <summary>
    /// Follows AliasOf chains recursively, with trail holding the keys on the current chain to stop
    /// cycles. Example: if a aliases b and b has the value OK, both a and b become OK. If a aliases
    /// b and b aliases a, the result is null and neither key is stored. An alias to a missing key
    /// also yields null.
    /// </summary>
    private static string? Resolve(string key, Dictionary<string, CatalogEntry> strings, Dictionary<string, string> values, HashSet<string>? trail = null)
    {
        if (values.TryGetValue(key, out var existing)) return existing;
        if (!strings.TryGetValue(key, out var entry) || trail?.Contains(key) == true) return null;
        trail ??= [];
        trail.Add(key);
        var value = entry.Value ?? (entry.AliasOf is null ? null : Resolve(entry.AliasOf, strings, values, trail));
        // Removing the key after recursion keeps trail limited to the active chain, so two keys
        // aliasing the same target are not mistaken for a cycle.
        trail.Remove(key);
        // Unresolved keys are not stored, so Text falls back to English or to the default for
        // them.
        if (value is not null) values[key] = value;
        return value;
    }

    /// <summary>
    /// Paths are yielded lazily in priority order: the Assets folder beside the binaries, a bare
    /// L10n folder there, Assets under the working directory, and finally a shared l10n folder four
    /// levels above the base directory.
    /// </summary>
    private static IEnumerable<string> CandidatePaths(string locale)
    {
        var baseDir = AppContext.BaseDirectory;
        yield return Path.Combine(baseDir, "Assets", "L10n", $"{locale}.json");
        yield return Path.Combine(baseDir, "L10n", $"{locale}.json");
        yield return Path.Combine(Directory.GetCurrentDirectory(), "Assets", "L10n", $"{locale}.json");
        yield return Path.GetFullPath(Path.Combine(
            baseDir,
            "..", "..", "..", "..",
            "shared",
            "l10n",
            $"{locale}.json"));
    }
}
