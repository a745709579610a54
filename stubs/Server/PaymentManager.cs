// Stand-in for the billing service (IPaymentManager): it hands out checkout URLs on the app's own site
// and never reports a payment, so every account stays unpaid.
using System;
using System.Threading.Tasks;
using IZ.Core.Contexts;
using IZ.Core.Exceptions;

namespace Veldetro.Core.Payments;

public class PaymentManager : IPaymentManager
{
    private readonly IZContext _context;

    public PaymentManager(IZContext context)
    {
        _context = context;
    }

    public Task<string> CheckoutUrl(string userId, string plan, string? returnPath)
    {
        if (string.IsNullOrWhiteSpace(plan)) throw new ParameterZException(_context, "Choose a plan.", null);
        string url = _context.App.Url.TrimEnd('/') + "/checkout?plan=" + Uri.EscapeDataString(plan.Trim()) + "&user=" + Uri.EscapeDataString(userId)
                     + (string.IsNullOrEmpty(returnPath) ? "" : "&return=" + Uri.EscapeDataString(returnPath));
        _context.Log.Information("[BILLING] checkout {plan} for {user}", plan, userId);
        return Task.FromResult(url);
    }
}
