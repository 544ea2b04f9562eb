/*
 * Pairs a device ID with a device name as one immutable value.
 */
namespace Cyvitro.Client.Models;

/// <summary>
/// As a record, two instances with equal ID and name strings compare equal.
/// </summary>
public sealed record DeviceIdentity(string DeviceId, string DeviceName);
