/*
 * Gives internal read-only access to user, trial and hardware-hash identity values. The counts are
 * nullable, so a missing count is distinct from zero.
 */
namespace CA.Core.Telemetering.Private;

internal interface IExtendedTelemetryContext
{
    string UserId { get; }

    int? UserIdGeneration { get; }

    string TrialUserId { get; }

    int? TrialUserIdChanges { get; }

    int? HardwareHashCount { get; }

    int? HardwareHashChanges { get; }
}
