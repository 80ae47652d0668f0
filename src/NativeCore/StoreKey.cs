namespace BriroLia.NativeCore;

/// <summary>The values LicenseStore keeps; <see cref="LicenseStore"/> maps each to its file key.</summary>
public enum StoreKey
{
    FirstLaunch,
    PrintCount,
    DailyPrintDate,
    DailyPrintCount,
    TrialExhausted,
    AppliedGrants,
    GrantWindowUntil,
    LicenseEmail,
    RegistrationKey,
    LicenseToken,
    LicenseId,
    LicenseType,
    TokenExpiresAt,
    LastValidatedAt,
    RenewsAt,
    DeviceId,
    LicenseCanceled,
    LicenseAccessUntil,
    HasSubscription,
}
