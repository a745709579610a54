// Registers the server's stand-ins (sign-in, billing, sound storage) as the services the API classes ask for.
using Microsoft.Extensions.DependencyInjection;
using Veldetro.Core.Auth;
using Veldetro.Core.Payments;
using Veldetro.Core.Synths;

namespace Veldetro.Core;

public static class ServerStandIns
{
    /// <param name="soundStorage">The folder of the server's .sf2 files; without one, instruments cannot be built.</param>
    public static IServiceCollection AddServerStandIns(this IServiceCollection services, string? soundStorage = null)
    {
        services.AddSingleton<TuneAuthenticator.Accounts>()
            .AddScoped<ITuneAuthenticator, TuneAuthenticator>()
            .AddScoped<IPaymentManager, PaymentManager>();
        if (soundStorage != null) services.AddSingleton(new SoundStorage(soundStorage));
        return services;
    }
}
