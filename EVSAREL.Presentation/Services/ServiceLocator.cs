using System;

namespace EVSAREL.Presentation.Services;

/// <summary>
/// Central place to access the service provider from the Presentation layer.
/// </summary>
public static class ServiceLocator
{
    /// <summary>
    /// The shared service provider.
    /// </summary>
    public static IServiceProvider Current { get; private set; } = null!;

    /// <summary>
    /// Assigns the service provider to ServiceLocator.
    /// </summary>
    /// <param name="provider">The IServiceProvider built by Microsoft.Extensions.DependencyInjection.</param>
    public static void SetProvider(IServiceProvider provider)
    {
        // Set once at startup; until then Current is null despite its non-nullable type.
        Current = provider ?? throw new ArgumentNullException(nameof(provider));
    }
}
