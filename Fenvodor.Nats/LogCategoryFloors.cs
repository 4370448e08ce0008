using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Fenvodor.Nats;

/// <summary>Lower bounds on what a log category writes.</summary>
public static class LogCategoryFloors
{
    /// <summary>
    /// Keeps <paramref name="category"/> and the categories beneath it at Warning or above. The rule is added after
    /// the configured ones, so it wins over a configured rule for the same category.
    /// </summary>
    public static void KeepLogCategoryAtWarning(IServiceCollection services, string category)
        => services.PostConfigure<LoggerFilterOptions>(options =>
            options.Rules.Add(new LoggerFilterRule(null, category, LogLevel.Warning, null)));
}
