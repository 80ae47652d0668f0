/*
 * Tests the licence flow that the native core exposes: trial status, the daily free prints after
 * the trial, activation and renewal requests, token checks, deactivation, and the store file.
 * LicenseStore is static shared state, so the constructor deletes every StoreKey to start each
 * test as a fresh install. StartService runs a local LicenseServer and points
 * BRIROLIA_LICENSE_SERVICE at its URL, so the core's requests reach it. Dispose stops the server
 * and unsets the variable, leaving no URL for the next test. Status parses Core.TryLicenseStatus.
 */
using System.Buffers.Text;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BriroLia.NativeCore;
using BriroLia.Stubs;

namespace BriroLia.Tests;

/// <summary>
/// LicenseStore and ManagedLicense keep static state, so every licensing test is in this one
/// class (run one after another). Each test starts from an empty store, as a fresh install does.
/// </summary>
[Collection("LicenseStore")]
public class LicensingTests : IDisposable
{
    /// <summary>
    /// The environment variable that StartService fills with the local server's base URL.
    /// </summary>
    private const string ServiceVariable = "BRIROLIA_LICENSE_SERVICE";
    private LicenseServer? service;

    public LicensingTests()
    {
        // Clearing every key makes the store look like a fresh install to the core.
        foreach (var key in Enum.GetValues<StoreKey>()) LicenseStore.Delete(key);
    }

    public void Dispose()
    {
        service?.Dispose();
        Environment.SetEnvironmentVariable(ServiceVariable, null);
    }

    private LicenseServer StartService()
    {
        service = new LicenseServer();
        Environment.SetEnvironmentVariable(ServiceVariable, service.BaseUrl);
        return service;
    }

    /// <summary>
    /// A null status makes JsonDocument.Parse throw, which fails the calling test.
    /// </summary>
    private static JsonElement Status() => JsonDocument.Parse(Core.TryLicenseStatus()!).RootElement;

    [Fact]
    public void FreshInstallIsATrialWithDaysLeftThatAllowsPrintingAndRecordsPrints()
    {
        var status = Status();
        Assert.Equal("trial", status.GetProperty("status").GetString());
        // A fresh install gets 7 trial days. During those days printsRemaining is -1 and
        // LicenseFreePrintsRemaining is null, because the daily allowance does not apply.
        Assert.Equal(7, status.GetProperty("daysRemaining").GetInt32());
        Assert.Equal(-1, status.GetProperty("printsRemaining").GetInt32());
        // The status call records the first launch, since the constructor left the store empty.
        Assert.NotNull(LicenseStore.Read(StoreKey.FirstLaunch));
        Assert.True(Core.TryAllowsPrinting());
        Assert.Null(Core.LicenseFreePrintsRemaining());

        Core.TryRecordPrint();
        // Every recorded print raises PrintCount, trial or not.
        Assert.Equal("1", LicenseStore.Read(StoreKey.PrintCount));
        // Trial-day prints don't use up the daily allowance.
        Assert.Null(LicenseStore.Read(StoreKey.DailyPrintCount));
    }

    [Fact]
    public void AfterTheTrialDaysTheDailyAllowanceCountsDownAndPrintingIsRefusedAtZero()
    {
        // Eight days back is past the 7-day trial.
        long eightDaysAgo = DateTimeOffset.UtcNow.AddDays(-8).ToUnixTimeSeconds();
        LicenseStore.Write(StoreKey.FirstLaunch, eightDaysAgo.ToString(CultureInfo.InvariantCulture));

        // This status call is what marks the trial exhausted and reports the daily allowance of 3.
        var status = Status();
        Assert.Equal(0, status.GetProperty("daysRemaining").GetInt32());
        Assert.Equal(3, status.GetProperty("printsRemaining").GetInt32());
        Assert.Equal("1", LicenseStore.Read(StoreKey.TrialExhausted));
        // Each allowed print lowers the allowance by one, from 3 to 2, 1 and 0. At 0 printing is
        // refused.
        for (int left = 2; left >= 0; left--)
        {
            Assert.True(Core.TryAllowsPrinting());
            Core.TryRecordPrint();
            Assert.Equal(left, Core.LicenseFreePrintsRemaining());
        }
        Assert.False(Core.TryAllowsPrinting());
        // PrintCount holds all three recorded prints.
        Assert.Equal("3", LicenseStore.Read(StoreKey.PrintCount));

        // Once exhausted, a later first-launch value does not bring the trial days back.
        LicenseStore.Write(StoreKey.FirstLaunch, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));
        Assert.False(Core.TryAllowsPrinting());
    }

    [Fact]
    public void ActivationReachesTheServiceAndItsRefusalIsTheUsersMessageWithNothingStored()
    {
        var server = StartService();

        // The email has spaces and mixed case and the key is lower case, so the request shows how
        // each is normalized.
        using var result = JsonDocument.Parse(Core.TryActivateLicense(" User@Example.COM ", "fenralin-abcd-efgh-ijkl-mnop")!);
        Assert.False(result.RootElement.GetProperty("ok").GetBoolean());
        // The refusal comes back as ok false with this error text.
        Assert.Equal("Activation failed.", result.RootElement.GetProperty("error").GetString());

        var request = Assert.Single(server.Requests);
        Assert.Equal(("POST", "/activate"), (request.Method, request.Path));
        Assert.Equal("application/json; charset=utf-8", request.ContentType);
        var sent = JsonSerializer.Deserialize<Dictionary<string, string>>(request.Body)!;
        // Exactly these three keys are sent, compared in sorted order.
        Assert.Equal(["device_id", "email", "registration_key"], sent.Keys.Order());
        // The email is trimmed and lower-cased.
        Assert.Equal("user@example.com", sent["email"]);
        // The registration key is upper-cased.
        Assert.Equal("FENRALIN-ABCD-EFGH-IJKL-MNOP", sent["registration_key"]);
        // The device id sent is the one kept in the store.
        Assert.Equal(LicenseStore.Read(StoreKey.DeviceId), sent["device_id"]);

        // A refused activation leaves every licence key empty, and the status stays trial.
        foreach (var key in new[] { StoreKey.LicenseEmail, StoreKey.RegistrationKey, StoreKey.LicenseToken, StoreKey.LicenseId })
            Assert.Null(LicenseStore.Read(key));
        Assert.Equal("trial", Status().GetProperty("status").GetString());
    }

    [Theory]
    [InlineData("FENRALIN-ABCD-EFGH-IJKL")]
    [InlineData("ABCDEFGH-ABCD-EFGH-IJKL-MNOP")]
    public void AKeyInTheWrongFormatIsRefusedBeforeAnyRequest(string key)
    {
        var server = StartService();

        // The first key has one group too few. The second has a different first group.
        using var result = JsonDocument.Parse(Core.TryActivateLicense("user@example.com", key)!);
        Assert.False(result.RootElement.GetProperty("ok").GetBoolean());
        Assert.Equal("Enter a valid registration key.", result.RootElement.GetProperty("error").GetString());
        // The format check runs before any request leaves the core.
        Assert.Empty(server.Requests);
    }

    /// <summary>A well-formed token for the email whose signature is not the service's.</summary>
    private static string UnsignedToken(string email)
    {
        // Unpadded Base64Url, as each part of a compact JWS token uses.
        string Part(string json) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(json));
        // The payload holds the SHA-256 of the email as lower-case hex, so it matches the stored
        // email.
        string emailHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email))).ToLowerInvariant();
        // The expiry is a year ahead, so only the signature can fail the check.
        long exp = DateTimeOffset.UtcNow.AddDays(365).ToUnixTimeSeconds();
        // The signature part is 64 zero bytes, which is the length of an EdDSA (Ed25519)
        // signature.
        return Part("{\"alg\":\"EdDSA\"}") + "." +
               Part($"{{\"iss\":\"register.license-service.example\",\"aud\":\"BriroLia\",\"token_version\":1,\"license_type\":\"lifetime\",\"email_hash\":\"{emailHash}\",\"exp\":{exp},\"status\":\"active\"}}") + "." +
               Base64Url.EncodeToString(new byte[64]);
    }

    [Fact]
    public void AStoredTokenWhoseSignatureDoesNotVerifyIsNotAccepted()
    {
        LicenseStore.Write(StoreKey.LicenseEmail, "user@example.com");
        LicenseStore.Write(StoreKey.LicenseToken, UnsignedToken("user@example.com"));
        // With no registration key stored, the unverified token reads as expired and printing is
        // refused.
        Assert.Equal("expired", Status().GetProperty("status").GetString());
        Assert.False(Core.TryAllowsPrinting());

        LicenseStore.Write(StoreKey.RegistrationKey, "FENRALIN-ABCD-EFGH-IJKL-MNOP");
        // With a registration key stored, the same token reads as renewalRequired.
        Assert.Equal("renewalRequired", Status().GetProperty("status").GetString());
        Assert.False(Core.TryAllowsPrinting());
    }

    [Fact]
    public void StartUpRenewalOfAnUnverifiedTokenAsksTheServiceAndItsRefusalChangesNothing()
    {
        var server = StartService();
        string token = UnsignedToken("user@example.com");
        LicenseStore.Write(StoreKey.LicenseEmail, "user@example.com");
        LicenseStore.Write(StoreKey.LicenseToken, token);
        LicenseStore.Write(StoreKey.RegistrationKey, "FENRALIN-ABCD-EFGH-IJKL-MNOP");
        LicenseStore.Write(StoreKey.LicenseId, "lic-1");

        // The token does not verify, so this start-up check asks the service for a renewal.
        Core.TryLicenseCheckIfNeeded();

        var request = Assert.Single(server.Requests);
        Assert.Equal("/renew", request.Path);
        var sent = JsonSerializer.Deserialize<Dictionary<string, string>>(request.Body)!;
        // The renewal sends email, key and licence id, and no device id.
        Assert.Equal(new Dictionary<string, string>
        {
            ["email"] = "user@example.com", ["registration_key"] = "FENRALIN-ABCD-EFGH-IJKL-MNOP", ["license_id"] = "lic-1"
        }, sent);
        // The refused renewal keeps the old token, records no validation time, and leaves the
        // status at renewalRequired.
        Assert.Equal(token, LicenseStore.Read(StoreKey.LicenseToken));
        Assert.Null(LicenseStore.Read(StoreKey.LastValidatedAt));
        Assert.Equal("renewalRequired", Status().GetProperty("status").GetString());
    }

    [Fact]
    public void DeactivateClearsTheStoredLicence()
    {
        // Every licence key gets a value first, so the test sees each one cleared.
        var licence = new[] { StoreKey.LicenseEmail, StoreKey.RegistrationKey, StoreKey.LicenseToken, StoreKey.LicenseId, StoreKey.LicenseType, StoreKey.TokenExpiresAt, StoreKey.LastValidatedAt, StoreKey.RenewsAt, StoreKey.LicenseCanceled, StoreKey.LicenseAccessUntil, StoreKey.HasSubscription };
        foreach (var key in licence) LicenseStore.Write(key, "1");
        LicenseStore.Write(StoreKey.LicenseEmail, "user@example.com");

        // Deactivation returns true here with no service started.
        Assert.True(Core.TryDeactivateLicense());

        foreach (var key in licence) Assert.Null(LicenseStore.Read(key));
        // With no licence left, the status is trial again.
        Assert.Equal("trial", Status().GetProperty("status").GetString());
    }

    /// <summary>
    /// The file that LicenseStore saves to, under local app data.
    /// </summary>
    private static readonly string StoreFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriroLia", "license.dat");

    /// <summary>Reads the store file afresh, as LicenseStore does once at start-up.</summary>
    private static Dictionary<string, string> LoadStoreFile() => (Dictionary<string, string>)typeof(LicenseStore)
        .GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;

    [Fact]
    public void WhatTheStoreWritesReadsBackAndATamperedFileReadsAsEmpty()
    {
        LicenseStore.Write(StoreKey.LicenseEmail, "user@example.com");
        // Values are saved under short key names; LicenseEmail is stored as sc.le.
        Assert.Equal("user@example.com", LoadStoreFile()["sc.le"]);
        byte[] original = File.ReadAllBytes(StoreFile);
        // The email is not in the file as plain UTF-8 text.
        Assert.DoesNotContain("user@example.com", Encoding.UTF8.GetString(original));

        byte[] tampered = (byte[])original.Clone();
        // Flips the lowest bit of the last byte.
        tampered[^1] ^= 0x01;
        File.WriteAllBytes(StoreFile, tampered);
        // The altered file loads as empty. The finally block puts the original bytes back, so
        // later tests read a valid store.
        try { Assert.Empty(LoadStoreFile()); }
        finally { File.WriteAllBytes(StoreFile, original); }
    }
}
