// The stores under test (LicenseStore, AppPreferences, Core.LastLoadError, the print queue) are
// process-wide statics, so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
