namespace Fenvodor.Apim;

using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using NATS.Client.Core;
using Fenvodor.Contracts;

/// <summary>
/// The subject a webhook's messages are published to and the headers they carry.
/// </summary>
public static class WebhookMessage
{
    /// <summary>
    /// Pass-through versions publish to the channel's fan subject, the others to its data subject.
    /// A version without a channel address throws.
    /// </summary>
    public static string SubjectOf(ServedApi target)
    {
        ArgumentNullException.ThrowIfNull(target);

        if (target.Version.ChannelAddress is not { } address)
        {
            throw new ArgumentException(
                $"The webhook '{target.QualifiedName}@{target.Version.Version}' has no channel address, so it publishes nowhere.",
                nameof(target));
        }

        var environment = target.Table.EnvironmentUid;

        return target.Version.ChannelPassThrough
            ? Subjects.ChannelFan(environment, address.ProjectUid, address.ChannelUid)
            : Subjects.ChannelData(environment, address.ProjectUid, address.ChannelUid);
    }

    public static NatsHeaders HeadersOf(HttpRequest request, SubscriptionMatch match, string receipt, DateTimeOffset receivedAt)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(match);

        var headers = new NatsHeaders();

        foreach (var (name, value) in request.Headers)
        {
            // A credential the caller attached for the gateway, and any cookie, stays behind.
            if (GatewayCredentials.CarriesCredential(name, match.Subscription) || string.Equals(name, HeaderNames.Cookie, StringComparison.OrdinalIgnoreCase))
                continue;

            // Every caller header is renamed with this prefix, for example "X-Signature" becomes
            // "Fenvodor-Hook-X-Signature". A caller therefore cannot overwrite the gateway's own
            // headers set below.
            headers["Fenvodor-Hook-" + name] = value;
        }

        if (request.ContentType is { Length: > 0 } contentType)
        {
            // The content type is also kept under its own name, besides the prefixed copy and the
            // CloudEvent attribute.
            headers[HeaderNames.ContentType] = contentType;
            headers["ce-datacontenttype"] = CloudEventAttributes.Encoded(contentType);
        }

        var target = match.Target;

        headers["Fenvodor-Method"] = request.Method;
        headers["Fenvodor-Path"] = PathBelow(request.Path, target);
        // The x-api-key query parameter is left out, like credential headers.
        headers["Fenvodor-Query"] = GatewayCredentials.QueryWithout(request.QueryString, "x-api-key");

        headers["Fenvodor-Family"] = "hook";
        headers["Fenvodor-Source"] = "api:" + target.Api.QualifiedName + "/" + target.Version.Version;
        headers["Fenvodor-Source-Uid"] = target.Api.Uid;
        headers["Fenvodor-Source-Version-Uid"] = target.Version.VersionUid;

        // For project "p1", API "a1", version "v1" and receipt "r1" this is "api:p1/a1/v1:r1".
        var eventId = string.Concat("api:", target.Api.ProjectUid, "/", target.Api.Uid, "/", target.Version.Version, ":", receipt);
        headers["Fenvodor-Event-Id"] = eventId;

        // The same occurrence, told as a CloudEvent: the event id also serves as the publish
        // id, and ce-time records when the request was received.
        headers["Nats-Msg-Id"] = eventId;
        headers["ce-specversion"] = "1.0";
        headers["ce-id"] = CloudEventAttributes.Encoded(eventId);
        headers["ce-source"] = CloudEventAttributes.Encoded(CloudEventAttributes.ApiVersionSource(target.Table.EnvironmentUid, target.Api.ProjectUid, target.Api.Uid, target.Version.VersionUid));
        headers["ce-type"] = "io.quarorex.webhook.received";
        headers["ce-time"] = CloudEventAttributes.Time(receivedAt);

        return headers;
    }

    static string PathBelow(PathString path, ServedApi target)
    {
        // The published path is what follows the API's root for the version; the root itself
        // publishes as "/".
        var base_ = target.Api.RootOf(target.Version.Version);
        var full = path.Value ?? string.Empty;

        // For example, with root "/hooks/v1", the path "/hooks/v1/orders" publishes as "/orders".
        // Only lengths are compared, so any path no longer than the root publishes as "/".
        return full.Length > base_.Length ? full[base_.Length..] : "/";
    }
}
