using System;
using Fenvodor.Contracts.Wire;

namespace Fenvodor.Apim;

// One site's serving certificate with its key, request, and chain, the dates it is valid through, the renewal date, and the fingerprint, along with any order in progress.
internal sealed record SiteCertificateFile(string Hostname, string Key = null, string Request = null, string Chain = null, DateTimeOffset? NotBefore = null, DateTimeOffset? NotAfter = null, DateTimeOffset? RenewFrom = null, string Fingerprint = null, bool Reported = true, string PendingKey = null, string PendingRequest = null, SiteAuthority OrderAt = null, string State = null, string Sentence = null, DateTimeOffset? NextAttempt = null, DateTimeOffset? WarnedAt = null, DateTimeOffset? RenewalAskedAt = null);

// One site's client certificate: its subject, chain, and key, with the date the renewal is taken from and the day work may try again.
internal sealed record SiteClientCertificateFile(string EnvironmentUid, string ProjectUid, string ApiUid, string Subject, string Chain = null, string Key = null, DateTimeOffset? RenewFrom = null, DateTimeOffset? NextAttempt = null);
