using Fenvodor.Contracts.Wire;

namespace Fenvodor.Apim;

/// <summary>The call's resolved subscription, and the version and API it resolved to.</summary>
public sealed record SubscriptionMatch(ServedApi Target, SubscriptionEntry Subscription);
