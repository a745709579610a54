// Registers the server's stand-ins (sign-in, billing) as the services the API classes ask for.
using Microsoft.Extensions.DependencyInjection;
using Veldetro.Core.Auth;
using Veldetro.Core.Payments;

namespace Veldetro.Core;

public static class ServerStandIns
{
    public static IServiceCollection AddServerStandIns(this IServiceCollection services) => services
        .AddSingleton<TuneAuthenticator.Accounts>()
        .AddScoped<ITuneAuthenticator, TuneAuthenticator>()
        .AddScoped<IPaymentManager, PaymentManager>();
}
