namespace Fenvodor.Contracts;

/// <summary>
/// A limit of <paramref name="PermitLimit"/> calls per sliding <paramref name="Window"/>. A limit without
/// permits or with a window under a millisecond limits nothing.
/// </summary>
public sealed record RateLimit(int PermitLimit, TimeSpan Window);
