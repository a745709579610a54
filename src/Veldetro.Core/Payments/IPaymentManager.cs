using System.Threading.Tasks;

namespace Veldetro.Core.Payments;

/// <summary>The billing service.</summary>
public interface IPaymentManager
{
    /// <summary>The URL of the payment page for a plan on the account; the caller is sent back to
    /// <paramref name="returnPath"/> afterwards.</summary>
    Task<string> CheckoutUrl(string userId, string plan, string? returnPath);
}
