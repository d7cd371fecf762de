/*
 * Positional record, so two probes with the same kind, versions and status text compare equal.
 */
namespace IxleZo.Abstractions;

public sealed record AppUpdateProbe(
    AppUpdateProbeKind Kind,
    string CurrentVersion,
    string AvailableVersion,
    string Status);
