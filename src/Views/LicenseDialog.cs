/*
 * Activates, deactivates and shows license status through NativeCore.Core, with text from L10n
 * that falls back to built-in English. The constructor loads status once, and both button handlers
 * cancel the close so MessageBar can show the outcome. A successful activation or deactivation
 * reloads status. StatusText and SubtitleText are plain properties, so RefreshStatus calls
 * Bindings.Update to push new values into the compiled bindings.
 */
using System;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BriroLia.Views;

public sealed partial class LicenseDialog : ContentDialog
{
	public string StatusText { get; private set; } =
		T("License.statusUnavailable", "License status unavailable.");

	public string SubtitleText { get; private set; } =
		T("License.defaultSubtitle", "Enter your license key to unlock unlimited printing.");

	private static string T(string key, string fallback)
	{
		return L10n.Text(key, fallback);
	}

	public LicenseDialog()
	{
		InitializeComponent();
		RefreshStatus();
	}

	private async void Activate_Click(ContentDialog sender, ContentDialogButtonClickEventArgs args)
	{
		args.Cancel = true;
		string email = EmailBox.Text.Trim();
		string key = KeyBox.Password.Trim();
		if (email.Length == 0 || key.Length == 0)
		{
			ShowMessage(
				T("License.emailAndKeyRequired", "Email and license key are required."),
				InfoBarSeverity.Warning);
			return;
		}
		// Disabling the primary button while the core call runs blocks repeat clicks until it
		// returns.
		IsPrimaryButtonEnabled = false;
		// Task.Run moves the blocking native call off the UI thread. The continuation resumes on
		// the UI thread, where the button and message controls are updated.
		string? result = await Task.Run(() => NativeCore.Core.TryActivateLicense(email, key));
		IsPrimaryButtonEnabled = true;
		var (ok, message) = ParseResult(result);
		if (ok)
		{
			RefreshStatus();
			ShowMessage(T("License.activated", "License activated."), InfoBarSeverity.Success);
		}
		else
		{
			ShowMessage(
				message ?? T("License.serviceUnavailable", "License service is unavailable."),
				InfoBarSeverity.Error);
		}
	}

	/// <summary>
	/// Success requires "ok" to be the JSON literal true, and a message is taken only when "error"
	/// is a string. Empty, whitespace or unparsable input gives (false, null), which the caller
	/// shows as the service-unavailable text.
	/// </summary>
	private static (bool ok, string? message) ParseResult(string? json)
	{
		if (string.IsNullOrWhiteSpace(json)) return (false, null);
		try
		{
			using var doc = JsonDocument.Parse(json);
			var root = doc.RootElement;
			bool ok = root.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
			string? msg = root.TryGetProperty("error", out var m) && m.ValueKind == JsonValueKind.String
				? m.GetString() : null;
			return (ok, msg);
		}
		catch { return (false, null); }
	}

	private void Deactivate_Click(ContentDialog sender, ContentDialogButtonClickEventArgs args)
	{
		args.Cancel = true;
		if (NativeCore.Core.TryDeactivateLicense())
		{
			RefreshStatus();
			ShowMessage(
				T("License.deactivated", "License deactivated."),
				InfoBarSeverity.Informational);
		}
		else
		{
			ShowMessage(
				T("License.serviceUnavailable", "License service is unavailable."),
				InfoBarSeverity.Error);
		}
	}

	private void RefreshStatus()
	{
		string? json = NativeCore.Core.TryLicenseStatus();
		if (string.IsNullOrWhiteSpace(json))
		{
			StatusText = T(
				"License.coreNotLoaded",
				"License status unavailable. BriroLiaCore.dll was not loaded.");
			Bindings.Update();
			return;
		}
		try
		{
			using var doc = JsonDocument.Parse(json);
			var root = doc.RootElement;
			string status = root.GetProperty("status").GetString() ?? "";
			// The daily-limit subtitle needs both counts to be exactly 0. Int returns -1 for a
			// missing or non-numeric field, so a trial lacking either field gets the default
			// subtitle.
			SubtitleText = status switch
			{
				"expired" or "renewalRequired" or "revoked" =>
					T("License.expiredSubtitle", "Your license is no longer active. Re-enter your key to restore access."),
				"trial" when Int(root, "daysRemaining") == 0 && Int(root, "printsRemaining") == 0 =>
					L10n.Text("License.dailyLimitSubtitle",
						"You've used your {limit} free prints for today. Upgrade for unlimited printing.",
						("limit", BriroLiaCorePrintQuotaLimit)),
				_ => T("License.defaultSubtitle", "Enter your license key to unlock unlimited printing.")
			};

			// Unknown statuses get the unavailable text. The trial branch calls GetInt32 directly,
			// so a missing count throws, and the catch sets that same text.
			StatusText = status switch
			{
				"valid" or "renewalSoon" or "sunsetUnlocked" =>
					L10n.Text("License.licensedTo", "Licensed to {email}", ("email", Str(root, "email"))),
				"canceled" =>
					L10n.Text(
						"License.subscriptionCanceled",
						"Subscription canceled - licensed to {email}",
						("email", Str(root, "email"))),
				"pastDue" =>
					T("License.pastDue", "Subscription past due - update your billing."),
				"renewalRequired" =>
					T("License.renewalRequired", "License renewal failed. Check your connection and relaunch."),
				"revoked" =>
					T("License.revoked", "This license has been revoked."),
				"trial" =>
					L10n.Text(
						"License.trialStatus",
						"Crafter Plan: {days} days, {prints} prints remaining",
						("days", root.GetProperty("daysRemaining").GetInt32()),
						("prints", root.GetProperty("printsRemaining").GetInt32())),
				"expired" =>
					T("License.expired", "License expired."),
				_ => T("License.statusUnavailable", "License status unavailable.")
			};
		}
		catch { StatusText = T("License.statusUnavailable", "License status unavailable."); }
		Bindings.Update();
	}

	/// <summary>
	/// A missing or null property gives an empty string. A non-string value makes GetString throw,
	/// which RefreshStatus catches.
	/// </summary>
	private static string Str(JsonElement root, string name) =>
		root.TryGetProperty(name, out var p) ? p.GetString() ?? "" : "";
	/// <summary>
	/// -1 marks a missing or non-numeric field, keeping it apart from a real 0.
	/// </summary>
	private static int Int(JsonElement root, string name) =>
		root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number
			? p.GetInt32() : -1;
	/// <summary>
	/// Fills {limit} in the daily-limit subtitle. The value is fixed here and is not read from the
	/// core's JSON.
	/// </summary>
	private const int BriroLiaCorePrintQuotaLimit = 3;

	private void ShowMessage(string message, InfoBarSeverity severity)
	{
		MessageBar.Message = message;
		MessageBar.Severity = severity;
		MessageBar.IsOpen = true;
	}
}
