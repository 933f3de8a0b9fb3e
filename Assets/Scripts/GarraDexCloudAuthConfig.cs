/*
 * Holds the data shapes for cloud licensing. RuntimeConfig carries the device identity and the
 * cloud endpoint settings, and LicenseStatusResponse carries the result of a license check.
 */
using System;
using GarraDex.Api.Models;
using Newtonsoft.Json;
using UnityEngine;

public sealed class RuntimeConfig
{
    public string cloudApiBaseUrl;
    public string cloudEnv;
    public string deviceId;
    public string devicePublicKey;
    public string deviceKeyThumbprint;
    public string deviceKeyStorage;
    public bool requiresOnlineRevalidation;
    public string appVersion;
    public string deviceName;
}

public sealed class LicenseStatusResponse
{
    public bool licensed;
    public string state;
    public string code;
    public string message;
    public string deviceId;
    public string licenseId;
    public string licenseType;
    public long paidThrough;
    public long expiresAt;
    public string assignedOwnerUid;
    public string assignedOwnerOrgId;
    /// <summary>
    /// features starts as an empty array, so it reads as an empty list rather than null when
    /// nothing assigns it.
    /// </summary>
    public string[] features = Array.Empty<string>();

    /// <summary>
    /// Builds a not-licensed result for one device. A null message falls back to the default text,
    /// and paidThrough and expiresAt stay at zero.
    /// </summary>
    public static LicenseStatusResponse Unlicensed(string deviceId, string message)
    {
        return new LicenseStatusResponse
        {
            licensed = false,
            state = "unlicensed",
            code = "LICENSE_REQUIRED",
            message = message ?? "License required.",
            deviceId = deviceId
        };
    }
}
