/*
 * Builds the license part of the settings surface from code-built WinUI cards: a status card
 * chosen from the license status string, a past-due billing card, a red notice card and an
 * activation form. The cards read a LicenseInfo supplied by the caller and call the native licence
 * core to cancel, deactivate or activate. Each of those actions, on success, hands control back
 * through the caller's onChanged callback. Confirmation dialogs run inside a scan-line sweep
 * session that starts before the dialog opens and is disposed once it closes. Core replies are
 * JSON text read by ParseOkMessage, and failures show either in an inline InfoBar or in a modal
 * error dialog.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Windows.AppNotifications;
using BriroLia.Controls;
using BriroLia.NativeCore;
using Microsoft.Win32;
using Windows.ApplicationModel.DataTransfer;
using WinRT.Interop;

namespace BriroLia;

/// <summary>
/// License Settings surface: cyan signal card, calm monthly/lifetime copy,
/// billing actions, and the FENRALIN-XXXX-X activation form.
/// </summary>
public sealed partial class MainWindow
{
    // ---------------------------------------------------------------- status card
    private Border LicenseStatusCard(LicenseInfo info, Action onChanged)
    {
        // Only the exact string "monthly" counts as monthly; any other LicenseType, null included,
        // takes the lifetime wording in the "valid" branch and the "Expires" wording in
        // "renewalSoon".
        bool monthly = info.LicenseType == "monthly";
        // Maps the status string to one tuple of accent brush, icon glyph, title, detail line and
        // badge text, which the rest of the method lays out. Statuses are matched exactly, so an
        // unknown or null status falls to the last arm with the mute brush and a "core not loaded"
        // message. For a monthly "valid" license, HasSubscription picks "Renews on {date}" over
        // "Subscription ends {date}", and a missing RenewsAt shows "Permanent access" instead. In
        // "trial", Days=1 gives the tangerine brush with "1 day left", Days=0 with Prints=2 gives
        // tangerine with "2 prints left today", and Days=0 with Prints=0 gives red with LIMIT
        // REACHED.
        var (accent, glyph, title, detail, badge) = info.Status switch
        {
            "valid" => (
                Res("AhCyanSparkBrush"), "\uE45D",
                monthly ? T("License.monthlyPlanTitle", "Monthly Plan") : T("License.lifetimeLicenseTitle", "Lifetime License"),
                monthly
                    ? (info.RenewsAt is { } rv
                        ? L10n.Text(info.HasSubscription ? "License.renewsOn" : "License.subscriptionEnds", info.HasSubscription ? "Renews on {date}" : "Subscription ends {date}", ("date", FormatDate(rv)))
                        : T("License.permanentAccess", "Permanent access"))
                    : T("License.permanentAccess", "Permanent access"),
                monthly ? T("License.badgeMonthly", "MONTHLY") : T("License.lifetimeBadge", "LIFETIME")),
            "renewalSoon" => (
                Res("AhTangerineBrush"), "\uE0BD",
                T("License.renewalSoonTitle", "Renewal Soon"),
                info.RenewsAt is { } ru
                    ? L10n.Text(monthly && !info.HasSubscription ? "License.subscriptionEnds" : monthly ? "License.renewsOn" : "License.expires", monthly && !info.HasSubscription ? "Subscription ends {date}" : monthly ? "Renews on {date}" : "Expires {date}", ("date", FormatDate(ru)))
                    : "",
                T("License.badgeRenewalSoon", "RENEWAL SOON")),
            "sunsetUnlocked" => (
                Res("AhCyanSparkBrush"), "\uE45D",
                T("License.lifetimeLicenseTitle", "Lifetime License"),
                T("License.permanentAccess", "Permanent access"),
                T("License.lifetimeBadge", "LIFETIME")),
            "pastDue" => (
                Res("AhTangerineBrush"), "\uF519",
                T("License.gracePeriodTitle", "Subscription Past Due"),
                info.Until is { } up ? L10n.Text("License.updateBillingBy", "Update your billing by {date} to keep using BriroLia.", ("date", FormatDate(up))) : "",
                T("License.gracePeriodBadge", "PAST DUE")),
            "renewalRequired" => (
                Res("AhRedBrush"), "\uF519",
                T("License.renewalRequiredTitle", "Renewal Required"),
                T("License.checkConnection", "Check your connection and relaunch."),
                T("License.badgeRenewalRequired", "RENEWAL REQUIRED")),
            "revoked" => (
                Res("AhRedBrush"), "\uE6CB",
                T("License.revokedTitle", "License Revoked"),
                T("License.contactSupport", "Contact support for assistance."),
                T("License.badgeRevoked", "REVOKED")),
            "canceled" => (
                Res("AhTangerineBrush"), "\uE32C",
                T("License.canceledTitle", "Subscription Canceled"),
                info.AccessUntil is { } ca ? L10n.Text("License.accessUntil", "Access until {date}", ("date", FormatDate(ca))) : "",
                T("License.canceledBadge", "CANCELED")),
            "trial" => (
                (info.Days > 0 && info.Days <= 2) ? Res("AhTangerineBrush")
                    : (info.Days == 0 && info.Prints == 0) ? Res("AhRedBrush")
                    : (info.Days == 0 ? Res("AhTangerineBrush") : Res("AhCyanSparkBrush")),
                (info.Days == 0 && info.Prints == 0) ? "\uEB7C" : "\uE504",
                info.Days > 0 ? L10n.Text("License.crafterDaysLeft", "Crafter Plan - {days} {dayWord} left", ("days", info.Days), ("dayWord", info.Days == 1 ? T("License.daySingular", "day") : T("License.dayPlural", "days")))
                    : info.Prints > 0 ? L10n.Text("License.crafterPrintsLeft", "Crafter Plan - {prints} {printWord} left today", ("prints", info.Prints), ("printWord", info.Prints == 1 ? T("License.printSingular", "print") : T("License.printPlural", "prints")))
                    : T("License.crafterDailyLimit", "Crafter Plan - Daily Limit Reached"),
                info.Days > 0 ? L10n.Text("License.unlimitedPrintsDays", "Unlimited prints for {days} more {dayWord}, then 3 per day", ("days", info.Days), ("dayWord", info.Days == 1 ? T("License.daySingular", "day") : T("License.dayPlural", "days")))
                    : L10n.Text("License.freePrintsRemaining", "{prints} of 3 free prints remaining today", ("prints", info.Prints)),
                (info.Days == 0 && info.Prints == 0) ? T("License.badgeLimitReached", "LIMIT REACHED") : T("License.trialBadge", "FREE")),
            "expired" => (
                Res("AhRedBrush"), "\uF519",
                T("License.expiredTitle", "License Expired"),
                T("License.restoreAccess", "Activate your key to restore access."),
                T("License.expiredBadge", "EXPIRED")),
            _ => (
                Res("AhInkMuteBrush"), "\uEA5E",
                T("License.statusUnavailable", "License status unavailable."),
                T("License.coreNotLoadedShort", "BriroLiaCore was not loaded."),
                "-")
        };

        // Three columns: the glyph disc and the badge chip keep their natural widths, and the
        // title and detail column takes the remaining width, so long detail text wraps there.
        var root = new Grid { ColumnSpacing = 16 };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Disc + glyph badge.
        var disc = new Grid
        {
            Width = 44, Height = 44, VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new Ellipse { Fill = accent, Opacity = 0.15 },
                new FontIcon { FontFamily = Icons.Font, Glyph = glyph, FontSize = 18, Foreground = accent, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            }
        };
        // Each child gets its column before it is added to root, so the disc sits left, the text
        // in the middle and the chip right.
        Grid.SetColumn(disc, 0);

        // The detail line wraps and may be empty, for example for "renewalSoon" without a RenewsAt
        // date, in which case only the title shows.
        var description = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        description.Children.Add(new TextBlock { Text = title, FontFamily = BodyFont(), FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Res("AhInkBrush") });
        description.Children.Add(new TextBlock { Text = detail, FontFamily = BodyFont(), FontSize = 12, Foreground = Res("AhInkMuteBrush"), TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(description, 1);

        // The chip takes the same accent brush as the disc and the card border, so all three
        // follow the status colour.
        var chip = CapsuleBadge(badge, accent);
        Grid.SetColumn(chip, 2);

        root.Children.Add(disc);
        root.Children.Add(description);
        root.Children.Add(chip);

        // The outer panel holds the summary row and, for statuses that show actions, a rule and an
        // action row below it.
        var panel = new StackPanel { Spacing = 0 };
        panel.Children.Add(root);

        // Remaining actions: Cancel (subscriptions only) + Deactivate.
        if (LicenseShowsActions(info.Status))
        {
            // This rule separates the summary from the action row; it appears only when
            // LicenseShowsActions accepts the status.
            panel.Children.Add(new BrandRule { Margin = new Thickness(0, 16, 0, 16) });

            // The first column stretches for the email text and the two Auto columns hold the
            // cancel and deactivate buttons, so the buttons stay right-aligned even when the
            // cancel button is absent.
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var keyDescription = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            // The "Licensed to" label and the email appear only when an email is present;
            // otherwise the first column is an empty panel.
            if (!string.IsNullOrEmpty(info.Email))
            {
                    // The label is shown muted and small above the email, which uses the monospace
                    // font.
                    keyDescription.Children.Add(new TextBlock { Text = T("License.licensedToLabel", "Licensed to"), FontFamily = BodyFont(), FontSize = 11, Foreground = Res("AhInkMuteBrush") });
                keyDescription.Children.Add(new TextBlock { Text = info.Email, FontFamily = MonoFont(), FontSize = 12, FontWeight = FontWeights.Medium, Foreground = Res("AhInkBrush") });
            }
            Grid.SetColumn(keyDescription, 0);
            row.Children.Add(keyDescription);

            // Cancel is offered only for a monthly license with a subscription whose status is
            // "valid" or "renewalSoon"; for example a "canceled" or "pastDue" monthly license
            // shows only Deactivate.
            bool canSub = info.HasSubscription && info.LicenseType == "monthly" &&
                          (info.Status == "valid" || info.Status == "renewalSoon");
            if (canSub)
            {
                // The cancel button gets no click handler from the factory; the async handler is
                // attached below.
                var cancelBtn = FenralinBtn(
                        T("License.cancelSubscription", "Cancel Subscription"), null, "FenralinButton", null);
                cancelBtn.VerticalAlignment = VerticalAlignment.Center;
                // The handler confirms with a dialog first and reaches the licence core only when
                // the user chooses the primary "Yes, Cancel" button.
                cancelBtn.Click += async (_, _) =>
                    {
                        // The sweep is started before the dialog opens; it returns null when the
                        // window content is not a Grid, hence the conditional dispose below.
                        var trimSession = RevealWindowSweep();
                        var dlg = new LicenseDialogs.MessageDialogEx(
                            T("License.cancelSubscription", "Cancel Subscription"),
                            T("License.cancelSubscriptionConfirmBody", "Are you sure you want to cancel your subscription?"),
                            this.Content.XamlRoot, primary: $"\uE32C   {T("License.yesCancel", "Yes, Cancel")}", secondary: T("Common.no", "No"),
                            primaryStyle: StyleRes("FenralinButtonRed"),
                            secondaryStyle: StyleRes("FenralinButton"));
                        // The result is awaited before the sweep is stopped, so the scan line runs
                        // for as long as the dialog stays open.
                        var r = await ShowContentDialogAsync(dlg);
                        // Disposing the session stops the storyboard and removes the line,
                        // whichever button closed the dialog.
                        trimSession?.Dispose();
                        // Any result other than Primary, including a dialog closed without a
                        // choice, leaves the subscription untouched.
                        if (r != ContentDialogResult.Primary) return;

                        try
                        {
                            // The licence core cancels the subscription with the licence service.
                            string json = await Task.Run(() => NativeCore.Core.TryCancelSubscription() ?? "");
                            // ParseOkMessage returns ok only when the reply holds JSON "ok": true,
                            // so an empty reply (the core failed) is treated as a failure, not an
                            // exception.
                            var (ok, message) = ParseOkMessage(json);
                            // Only an "ok": true reply counts as success; the message part of the
                            // reply is not used here.
                            if (ok)
                            {
                                // The caller's callback runs on success so the card set can
                                // reflect the new state.
                                onChanged();
                            }
                            else
                            {
                                    // A reply without "ok": true shows a fixed error text rather
                                    // than the message from the reply.
                                    await ShowLicenseErrorAsync(this.Content.XamlRoot, T("License.couldNotCancel", "Could not cancel subscription."));
                            }
                        }
                        catch
                        {
                                // A thrown exception, from the background call or from the
                                // callback, gets the same error dialog as a refusal.
                                await ShowLicenseErrorAsync(this.Content.XamlRoot, T("License.couldNotCancel", "Could not cancel subscription."));
                        }
                    };
                // The cancel button goes in the middle column, left of Deactivate.
                Grid.SetColumn(cancelBtn, 1);
                row.Children.Add(cancelBtn);
            }

            // The deactivate button uses the red style and is offered for every status that shows
            // actions.
            var deact = FenralinBtn(
                    T("Common.deactivate", "Deactivate"), null, "FenralinButtonRed", "\uE6CB");
            deact.VerticalAlignment = VerticalAlignment.Center;
            // Same confirm-then-act sequence as the cancel handler, but the call to the core runs
            // on the UI thread and returns a bool instead of JSON.
            deact.Click += async (_, _) =>
                {
                    // The sweep runs behind the confirmation dialog and is disposed once the
                    // dialog returns.
                    var trimSession = RevealWindowSweep();
                    // For a monthly license with a subscription, the body adds a warning that
                    // billing continues unless the subscription is canceled.
                    var dlg = new LicenseDialogs.MessageDialogEx(
                            T("Common.deactivate", "Deactivate"),
                        info.HasSubscription && info.LicenseType == "monthly"
                                ? T("License.deactivateConfirmSubscriptionBody", "This removes the license from this Mac. Make sure your subscription is canceled or you will keep being billed.")
                                : T("License.deactivateConfirmBody", "This removes the license from this Mac."),
                        this.Content.XamlRoot, primary: T("Common.deactivate", "Deactivate"), secondary: T("Common.cancel", "Cancel"),
                        primaryStyle: StyleRes("FenralinButtonRed"),
                        secondaryStyle: StyleRes("FenralinButtonProminent"));
                    // The dialog's Cancel button maps to the secondary result, so only Primary
                    // proceeds.
                    var r = await ShowContentDialogAsync(dlg);
                    trimSession?.Dispose();
                    // Nothing is deactivated unless the user confirmed with the primary button.
                    if (r != ContentDialogResult.Primary) return;
                    try
                    {
                        // Deactivation is local: the licence core clears the stored licence.
                        bool ok = NativeCore.Core.TryDeactivateLicense();
                        // A false result from the core shows an error dialog; true hands control
                        // back to the caller.
                        if (ok)
                        {
                            // onChanged runs only after the core reports the licence cleared.
                            onChanged();
                        }
                        else
                        {
                                // Failure text is fixed and carries no detail from the core.
                                await ShowLicenseErrorAsync(this.Content.XamlRoot, T("License.couldNotDeactivate", "Could not deactivate license."));
                        }
                    }
                    catch
                    {
                            // Exceptions during deactivation or in the callback are reported with
                            // the same message.
                            await ShowLicenseErrorAsync(this.Content.XamlRoot, T("License.couldNotDeactivate", "Could not deactivate license."));
                    }
                };
            // Deactivate always takes the last column, whether or not a cancel button is present.
            Grid.SetColumn(deact, 2);
            row.Children.Add(deact);
            panel.Children.Add(row);
        }

        // The card border takes the status accent, so its colour matches the disc and badge chosen
        // by the switch.
        return new Border
        {
            Padding = new Thickness(20),
            CornerRadius = new CornerRadius(14),
            Background = Res("PanelSurfaceBrush"),
            BorderBrush = accent,
            BorderThickness = new Thickness(1),
            Child = panel
        };
    }

    // ---------------------------------------------------------------- past due
    private Border LicensePastDueCard(LicenseInfo info)
    {
        // Shows a tangerine payment warning with an Update Billing button.
        var panel = new StackPanel { Spacing = 12 };

        // The heading pairs a glyph and text in the same tangerine brush.
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        head.Children.Add(new FontIcon { FontFamily = Icons.Font, Glyph = "\uF519", FontSize = 13, Foreground = Res("AhTangerineBrush"), VerticalAlignment = VerticalAlignment.Center });
        head.Children.Add(new TextBlock { Text = T("License.paymentIssueDetected", "Payment issue detected"), FontFamily = BodyFont(), FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Res("AhTangerineBrush"), VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(head);

        // The deadline line appears only when Until is set; its date uses the same format as
        // FormatDate.
        if (info.Until is { } until)
        {
            panel.Children.Add(new TextBlock
            {
                Text = L10n.Text("License.updateBillingBy", "Update your billing by {date} to keep using BriroLia.", ("date", until.LocalDateTime.ToString("MMM d, yyyy"))),
                FontFamily = BodyFont(), FontSize = 12, Foreground = Res("AhInkMuteBrush"), TextWrapping = TextWrapping.Wrap
            });
        }
        // The button forwards to Billing_Click with null arguments, which the handler does not
        // read.
        panel.Children.Add(FenralinBtn(T("License.updateBilling", "Update Billing"), (_, _) => Billing_Click(null!, null!), "FenralinButton", null));

        // The border is always tangerine here, independent of the license status.
        return new Border
        {
            Padding = new Thickness(20),
            CornerRadius = new CornerRadius(14),
            Background = Res("PanelSurfaceBrush"),
            BorderBrush = Res("AhTangerineBrush"),
            BorderThickness = new Thickness(1),
            Child = panel
        };
    }

    // ---------------------------------------------------------------- notice card
    private Border LicenseNoticeCard(string glyph, string title, string body)
    {
        // Lays out a caller-supplied glyph, title and body; the heading and border are always red.
        var panel = new StackPanel { Spacing = 12 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        head.Children.Add(new FontIcon { FontFamily = Icons.Font, Glyph = glyph, FontSize = 13, Foreground = Res("AhRedBrush"), VerticalAlignment = VerticalAlignment.Center });
        head.Children.Add(new TextBlock { Text = title, FontFamily = BodyFont(), FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Res("AhRedBrush"), VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(head);
        // The body wraps, so long messages grow the card downward.
        panel.Children.Add(new TextBlock { Text = body, FontFamily = BodyFont(), FontSize = 12, Foreground = Res("AhInkMuteBrush"), TextWrapping = TextWrapping.Wrap });
        return new Border
        {
            Padding = new Thickness(20), CornerRadius = new CornerRadius(14),
            Background = Res("PanelSurfaceBrush"), BorderBrush = Res("AhRedBrush"), BorderThickness = new Thickness(1),
            Child = panel
        };
    }

    // ---------------------------------------------------------------- activation
    private Border LicenseActivationCard(Action onChanged)
    {
        // Builds the activation form: email and key inputs, an InfoBar for feedback, and Activate
        // and Buy buttons.
        var panel = new StackPanel { Spacing = 16 };

        panel.Children.Add(new TextBlock
        {
            Text = T("License.activateLicense", "ACTIVATE LICENSE"), FontFamily = MonoFont(),
            FontSize = 10, FontWeight = FontWeights.SemiBold, CharacterSpacing = 120, Foreground = Res("AhMagentaBrush")
            });

        // The email is only trimmed before being sent, so its case is kept.
        var emailBox = new TextBox { PlaceholderText = T("License.emailPlaceholder", "Email address used to purchase") };
        // The key box uses the monospace font to match the key placeholder.
        var keyBox = new TextBox { PlaceholderText = T("License.keyPlaceholder", "FENRALIN-XXXX-XXXX-XXXX-XXXX"), FontFamily = MonoFont() };
        panel.Children.Add(emailBox);
        panel.Children.Add(keyBox);

        // A single closed InfoBar is reused for validation, success, failure and prefill notices;
        // each path sets severity, title and message before opening it.
        var message = new InfoBar { IsOpen = false, IsClosable = true };
        panel.Children.Add(message);

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        // The button is created without a handler so the async click logic below can also toggle
        // its IsEnabled.
        var activate = FenralinBtn(T("Common.activate", "Activate"), null, "FenralinButtonMagentaProminent", "\uE45C");
        activate.Click += async (_, _) =>
        {
            // The sweep is started as soon as Activate is clicked.
            var trimSession = RevealWindowSweep();
            // Both fields are required after trimming; whitespace-only input counts as empty and
            // stops here before the core is called.
            if (keyBox.Text.Trim().Length == 0 || emailBox.Text.Trim().Length == 0)
            {
                message.Severity = InfoBarSeverity.Error;
                message.Title = T("Common.error", "Error");
                message.Message = T("License.enterLicenseKey", "Enter both your email and license key.");
                message.IsOpen = true;
                return;
            }

            // Disabling the button keeps a second click from starting another activation while one
            // is in flight; finally turns it back on.
            activate.IsEnabled = false;
            try
            {
                // The licence core activates with the licence service, off the UI thread.
                string email = emailBox.Text.Trim();
                // The key is trimmed and upper-cased, so "fenralin-abcd-…" is sent as
                // "FENRALIN-ABCD-…".
                string key = keyBox.Text.Trim().ToUpperInvariant();
                // A null reply from the core becomes an empty string, which ParseOkMessage reads
                // as a failure instead of an exception.
                string json = await Task.Run(() => NativeCore.Core.TryActivateLicense(email, key) ?? "");
                var (ok, _) = ParseOkMessage(json);
                // The status is read again after the call; success needs both an "ok": true reply
                // and a "valid" status. For example ok with status "expired" yields the "accepted
                // but not applied" message naming "expired".
                var info = ReadLicenseStatus();
                if (ok && info.Status == "valid")
                {
                    message.Severity = InfoBarSeverity.Success;
                    // The success text combines the relaunch prompt with the license type read
                    // back from the core.
                    string sourceMessage = RelaunchMessage;
                    string licenseMessage = L10n.Text("License.licenseAppliedBody", "{message}\nLicense type: {type}", ("message", sourceMessage), ("type", info.LicenseType));
                    // The analytics event records the status and type just read; on this path the
                    // status is always "valid".
                    NativeCore.Core.AnalyticsEvent("license.activated",
                        new { tier = info.Status, type = info.LicenseType });
                    // The freshly read license is cached in the field for later use.
                    _currentLicense = info;
                    message.Severity = InfoBarSeverity.Success;
                    message.Title = T("License.activated", "License Activated");
                    message.Message = licenseMessage;
                    message.IsOpen = true;
                    // The toast task is discarded rather than awaited, so the handler continues
                    // without waiting for it; its action reopens settings via ShowSettings(4).
                    _ = ShowToastAsync(T("License.activated", "License Activated"), licenseMessage,
                        InfoBarSeverity.Success,
                        actionText: T("License.viewLicense", "View License"),
                        onAction: () => ShowSettings(4));
                    // onChanged runs last, after the InfoBar and toast are set up.
                    onChanged();
                }
                else
                {
                    // Failure wording depends on whether the service accepted the key, as decided
                    // by LicenseActivationErrorMessage.
                    message.Severity = InfoBarSeverity.Error;
                    message.Title = T("License.activationFailed", "Activation Failed");
                    message.Message = LicenseActivationErrorMessage(ok, info.Status);
                    message.IsOpen = true;
                }
            }
            catch
            {
                // An exception anywhere in the attempt is reported as a connection problem.
                message.Severity = InfoBarSeverity.Error;
                message.Title = T("License.activationFailed", "Activation Failed");
                message.Message = T("License.checkConnectionTryAgain", "Check your connection and try again.");
                message.IsOpen = true;
            }
            finally
            {
                // Runs on success, failure and exception, so the button never stays disabled after
                // an attempt.
                activate.IsEnabled = true;
            }
        };

        // Buy License forwards to the same Billing_Click handler as Update Billing.
        var buyButton = FenralinBtn(T("Common.buyLicense", "Buy License"), (_, _) => Billing_Click(null!, null!), "FenralinButton", "\uE400");
        // Fill activation fields if unlock redirect set pending values
        var pending = ConsumePendingLicenseActivation();
        // When pending values exist they prefill both boxes; the user still has to press Activate.
        if (pending != null)
        {
            emailBox.Text = pending.Email;
            keyBox.Text = pending.Key;
            // Loaded can fire again when the panel is re-attached to the tree, so this flag shows
            // the "License Delivered" notice only the first time.
            bool submitted = false;
            panel.Loaded += (_, _) =>
            {
                if (!submitted)
                {
                    submitted = true;
                    message.Severity = InfoBarSeverity.Informational;
                    message.Title = T("License.licenseDelivered", "License Delivered");
                    message.Message = T("License.reviewActivate", "Review the details below, then activate BriroLia.");
                    message.IsOpen = true;
                }
            };
        }
        // Activate is placed before Buy License in the right-aligned row.
        row.Children.Add(activate);
        row.Children.Add(buyButton);
        panel.Children.Add(row);

        // Unlike the status cards, this card uses the neutral hairline border at a thinner width.
        return new Border
        {
            Padding = new Thickness(20), CornerRadius = new CornerRadius(14),
            Background = Res("PanelSurfaceBrush"), BorderBrush = Res("HairlineBrush"), BorderThickness = new Thickness(0.7),
            Child = panel
        };
    }

    // ---------------------------------------------------------------- helpers
    // The license read after the last successful activation.
    private LicenseInfo? _currentLicense;

    /// <summary>
    /// A property, so the text is looked up through T each time it is read.
    /// </summary>
    private static string RelaunchMessage => T("License.relaunchToApply", "Relaunch BriroLia to finish applying your license.");

    /// <summary>
    /// Converts to local time first, then formats as abbreviated month, day without leading zero
    /// and four-digit year.
    /// </summary>
    private static string FormatDate(DateTimeOffset date) => date.LocalDateTime.ToString("MMM d, yyyy");

    /// <summary>
    /// Why an activation failed: the service refused the email and key, or it accepted them but the
    /// license could not be applied on this device.
    /// </summary>
    private static string LicenseActivationErrorMessage(bool serviceAccepted, string status) => serviceAccepted
        ? L10n.Text("License.acceptedNotApplied", "The key was accepted, but the license could not be applied on this device (status: {status}).", ("status", status))
        : T("License.activationRefused", "The email and license key could not be activated. Check them and try again.");

    /// <summary>Update Billing: billing is handled by a service that is not in the tree, so it is refused.</summary>
    private async void Billing_Click(object sender, RoutedEventArgs e) =>
        await ShowLicenseErrorAsync(_settingsWindow?.Content?.XamlRoot ?? Content.XamlRoot,
            T("License.billingUnavailable", "The billing service is not available."));

    /// <summary>
    /// Wraps ShowAsync so every dialog in this file is awaited the same way.
    /// </summary>
    private static async Task<ContentDialogResult> ShowContentDialogAsync(ContentDialog dialog) => await dialog.ShowAsync();

    /// <summary>
    /// Gives a button style the cyan CRT-sweep look (spark-cyan text and border). Styles already in
    /// use are sealed and are left as they are.
    /// </summary>
    private static void SetCrtSweepButtonStyle(Style? style)
    {
        // A null style leaves the dialog's default look; a sealed style is skipped because its
        // setters can no longer be changed.
        if (style is null || style.IsSealed) return;
        // The setters added here override foreground and border with the spark-cyan brush.
        style.Setters.Add(new Setter(Control.ForegroundProperty, Res("AhCyanSparkBrush")));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, Res("AhCyanSparkBrush")));
    }

    /// <summary>
    /// While a license confirmation is open, a thin cyan scan line sweeps down the window behind
    /// it. Disposing the returned session stops it and removes it.
    /// </summary>
    private IDisposable? RevealWindowSweep()
    {
        // Works only when the window content is a Grid; otherwise it returns null and callers
        // dispose with ?. so nothing runs.
        if (Content is not Grid root) return null;
        var line = new Rectangle
        {
            Height = 2,
            Fill = Res("AhCyanSparkBrush"),
            Opacity = 0.35,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Top,
            RenderTransform = new TranslateTransform(),
        };
        // The line spans every row and column so it can travel the full window; a Grid without
        // definitions has a count of 0, and Math.Max keeps the span at 1.
        Grid.SetRowSpan(line, Math.Max(1, root.RowDefinitions.Count));
        Grid.SetColumnSpan(line, Math.Max(1, root.ColumnDefinitions.Count));
        root.Children.Add(line);
        // The travel distance comes from ActualHeight at start, so resizing while the sweep runs
        // does not change it; a height under 2 clamps the end to 0. The animation repeats until
        // stopped.
        var sweep = new DoubleAnimation
        {
            From = 0,
            To = Math.Max(0, root.ActualHeight - 2),
            Duration = new Duration(TimeSpan.FromSeconds(CrtSweepDuration)),
            RepeatBehavior = RepeatBehavior.Forever,
        };
        var storyboard = new Storyboard();
        // The animation drives the Y offset of the line's TranslateTransform rather than a layout
        // property.
        Storyboard.SetTarget(sweep, line.RenderTransform);
        Storyboard.SetTargetProperty(sweep, "Y");
        storyboard.Children.Add(sweep);
        storyboard.Begin();
        // The returned session owns the cleanup: stopping the storyboard and removing the line
        // from the grid.
        return new SweepSession(() =>
        {
            storyboard.Stop();
            root.Children.Remove(line);
        });
    }

    private sealed class SweepSession(Action end) : IDisposable
    {
        /// <summary>
        /// The action is cleared after the first run, so a second Dispose does nothing.
        /// </summary>
        private Action? _end = end;

        public void Dispose()
        {
            _end?.Invoke();
            _end = null;
        }
    }
    /// <summary>
    /// Shows a modal error dialog with a single OK button on the given XamlRoot and completes when
    /// it closes.
    /// </summary>
    private static async Task ShowLicenseErrorAsync(XamlRoot root, string message)
    {
        var dialog = new ContentDialog
        {
            Title = T("Common.error", "Error"),
            Content = message,
            CloseButtonText = T("Common.ok", "OK")
        };
        // A ContentDialog in WinUI 3 needs a XamlRoot before ShowAsync; callers pass the window's
        // or settings window's root.
        dialog.XamlRoot = root;
        // CloseButtonStyle is usually unset on a new dialog, in which case this call changes
        // nothing.
        SetCrtSweepButtonStyle(dialog.CloseButtonStyle);
        await ShowContentDialogAsync(dialog);
    }

    /// <summary>
    /// Reads a core reply into (ok, message). Empty or whitespace replies return false with the
    /// core's load error or a generic text. {"ok":true,"message":"done"} gives (true, "done");
    /// {"ok":"true"} gives false because the value must be a JSON true.
    /// </summary>
    private static (bool ok, string? message) ParseOkMessage(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return (false, NativeCore.Core.LastLoadError ?? T("License.serviceUnavailable", "License service is unavailable."));
        try
        {
            // Malformed JSON, or a root that is not an object (TryGetProperty then throws), lands
            // in the catch and is reported as an unavailable service.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            bool ok = root.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
            // A message that is missing or not a string becomes null, while ok is still read.
            string? message = root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
            return (ok, message);
        }
        catch { return (false, T("License.serviceUnavailable", "License service is unavailable.")); }
    }
}
