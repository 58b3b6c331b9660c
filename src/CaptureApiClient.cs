/*
 * Declares immutable record shapes for three capture payloads: a request to register a device
 * under a merchant account, the registration the service returns with status and heartbeat health,
 * and a member with their tenant and roles.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace VeldeNex.Capture.Infrastructure;

public sealed record DeviceRegistrationRequest(
    string MerchantAccountId,
    string DeviceKey,
    string DisplayName,
    string Platform,
    string AppVersion,
    IReadOnlyList<string> Capabilities);

public sealed record CaptureDeviceRegistration(
    string Id,
    string MerchantAccountId,
    string MerchantAccountName,
    string DeviceKey,
    string DisplayName,
    string Platform,
    string AppVersion,
    string Status,
    IReadOnlyList<string> Capabilities,
    DateTimeOffset LastHeartbeatAt,
    bool Healthy);

public sealed record CaptureMember(
    string Id,
    string DisplayName,
    string TenantId,
    string TenantName,
    IReadOnlyList<string> Roles);
