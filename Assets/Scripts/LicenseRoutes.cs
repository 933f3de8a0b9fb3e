/*
 * Exposes PlayerLicenseManager's runtime configuration, license status and entitlement operations
 * over HTTP. The two GET routes copy a fixed set of fields from the manager's config or status
 * into an anonymous object, so only those fields are serialized. The POST routes that take a body
 * parse it as a JSON object and accept the value under either a snake_case or a camelCase key.
 * They then run the manager call on the Unity thread through UnityThreadRunner and map its result
 * to a success reply or an error status.
 */
using System;
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using Newtonsoft.Json;

public class LicenseRoutes : WebApiController
{
    [Route(HttpVerbs.Get, "/v1/runtime/config")]
    public async System.Threading.Tasks.Task GetRuntimeConfig()
    {
        var config = PlayerLicenseManager.GetRuntimeConfig();
        await JsonResponseHelper.SendAsync(
            HttpContext,
            ApiResponseFactory.Success("OK", new
            {
                cloudApiBaseUrl = config.cloudApiBaseUrl,
                cloudEnv = config.cloudEnv,
                deviceId = config.deviceId,
                devicePublicKey = config.devicePublicKey,
                deviceKeyThumbprint = config.deviceKeyThumbprint,
                deviceKeyStorage = config.deviceKeyStorage,
                appVersion = config.appVersion,
                deviceName = config.deviceName
            }));
    }

    [Route(HttpVerbs.Get, "/v1/license/status")]
    public async System.Threading.Tasks.Task GetLicenseStatus()
    {
        var status = PlayerLicenseManager.GetStatus();
        await JsonResponseHelper.SendAsync(
            HttpContext,
            ApiResponseFactory.Success("OK", new
            {
                licensed = status.licensed,
                state = status.state,
                code = status.code,
                message = status.message,
                deviceId = status.deviceId,
                licenseId = status.licenseId,
                licenseType = status.licenseType,
                paidThrough = status.paidThrough,
                expiresAt = status.expiresAt,
                features = status.features,
                assignedOwnerUid = status.assignedOwnerUid,
                assignedOwnerOrgId = status.assignedOwnerOrgId
            }));
    }

    [Route(HttpVerbs.Post, "/v1/license/entitlement/apply")]
    public async System.Threading.Tasks.Task ApplyEntitlement()
    {
        var body = await HttpContext.GetRequestBodyAsStringAsync();
        if (string.IsNullOrWhiteSpace(body))
        {
            HttpContext.Response.StatusCode = 400;
            await JsonResponseHelper.SendAsync(
                HttpContext,
                ApiResponseFactory.Error("Empty request body."));
            return;
        }

        string token = null;
        try
        {
            var payload = Newtonsoft.Json.Linq.JObject.Parse(body);
            // The snake_case key wins when both are present. With neither key, token stays null
            // and is still passed to ApplyEntitlement to accept or reject.
            token = payload.Value<string>("entitlement_jwt") ?? payload.Value<string>("entitlementJwt");
        }
        catch
        {
            // The bare catch turns any parse failure into 400, including valid JSON that isn't an
            // object.
            HttpContext.Response.StatusCode = 400;
            await JsonResponseHelper.SendAsync(
                HttpContext,
                ApiResponseFactory.Error("Invalid JSON payload."));
            return;
        }

        var result = await UnityThreadRunner.RunAsync(() => PlayerLicenseManager.ApplyEntitlement(token));
        if (!result.ok)
        {
            // Every rejection is reported as 403, with the manager's data included in the error
            // reply.
            HttpContext.Response.StatusCode = 403;
            await JsonResponseHelper.SendAsync(
                HttpContext,
                ApiResponseFactory.Error(result.error ?? "Entitlement rejected.", result.data));
            return;
        }

        await JsonResponseHelper.SendAsync(
            HttpContext,
            ApiResponseFactory.Success("Entitlement applied.", result.data));
    }

    [Route(HttpVerbs.Post, "/v1/license/entitlement/clear")]
    public async System.Threading.Tasks.Task ClearEntitlement()
    {
        // The method group runs on the Unity thread, and the reply is a success carrying
        // result.data regardless of result.ok.
        var result = await UnityThreadRunner.RunAsync(PlayerLicenseManager.ClearEntitlement);
        await JsonResponseHelper.SendAsync(
            HttpContext,
            ApiResponseFactory.Success("Entitlement cleared.", result.data));
    }

    [Route(HttpVerbs.Post, "/v1/license/device_proof/sign")]
    public async System.Threading.Tasks.Task SignDeviceProof()
    {
        var body = await HttpContext.GetRequestBodyAsStringAsync();
        if (string.IsNullOrWhiteSpace(body))
        {
            HttpContext.Response.StatusCode = 400;
            await JsonResponseHelper.SendAsync(
                HttpContext,
                ApiResponseFactory.Error("Empty request body."));
            return;
        }

        string challengeToken = null;
        try
        {
            var payload = Newtonsoft.Json.Linq.JObject.Parse(body);
            // Keys are handled as in ApplyEntitlement: snake_case first, then camelCase, possibly
            // ending in null.
            challengeToken = payload.Value<string>("challenge_token") ?? payload.Value<string>("challengeToken");
        }
        catch
        {
            HttpContext.Response.StatusCode = 400;
            await JsonResponseHelper.SendAsync(
                HttpContext,
                ApiResponseFactory.Error("Invalid JSON payload."));
            return;
        }

        var result = await UnityThreadRunner.RunAsync(() => PlayerLicenseManager.SignDeviceProofChallenge(challengeToken));
        if (!result.ok)
        {
            // Only an errorCode of exactly "INVALID_STATE" (case-sensitive) is treated as a client
            // error (400). Every other failure is 500.
            HttpContext.Response.StatusCode = result.errorCode == "INVALID_STATE" ? 400 : 500;
            await JsonResponseHelper.SendAsync(
                HttpContext,
                ApiResponseFactory.Error(result.error ?? "Unable to sign device proof.", result.data));
            return;
        }

        await JsonResponseHelper.SendAsync(
            HttpContext,
            ApiResponseFactory.Success("Device proof signed.", result.data));
    }
}
