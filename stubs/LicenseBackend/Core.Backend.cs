// Stand-in for the licence backend (device enrolment, grace completion) and the analytics service,
// which are not in the tree: it refuses and grants nothing (README, "Stand-ins").
namespace BriroLia.NativeCore;

/// <summary>
/// Stand-in for the licence backend's device enrolment and analytics calls, whose services are not
/// in the tree (README, "Stand-ins"). Like the licence-service stand-in, it refuses and grants
/// nothing: a grace period is never completed online, no device is enrolled, and analytics events
/// are not sent anywhere.
/// </summary>
internal static partial class Core
{
    /// <summary>The credentials an enrolment hands out for one printer.</summary>
    internal sealed record BackendEnrollment(string Serial, string DeviceID, string DeviceKey);

    /// <summary>Completing the grace period needs the backend, so it is refused: false.</summary>
    internal static bool CompleteGraceOnline(string proof) => false;

    /// <summary>Device enrolment needs the backend, so it is refused: null.</summary>
    internal static BackendEnrollment? TryBackendEnroll() => null;

    /// <summary>No analytics service is in the tree, so the event is dropped.</summary>
    internal static void AnalyticsEvent(string name, object properties) { }
}
