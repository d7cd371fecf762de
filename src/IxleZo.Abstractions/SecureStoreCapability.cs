/*
 * Positional record, so capabilities with equal availability, provider and message compare equal.
 */
namespace IxleZo.Abstractions;

public sealed record SecureStoreCapability(
    bool IsAvailable,
    string Provider,
    string Message);
