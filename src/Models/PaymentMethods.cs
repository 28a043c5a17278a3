/*
 * Payment method data from the API: a list of stored methods with card details and flags, plus an
 * action response adding nothing to the base.
 */
using System.Text.Json.Serialization;

namespace SolleRia.Windows.Models;

public sealed class PaymentMethodListResponse : ApiResponseBase
{
    public List<PaymentMethod> PaymentMethods { get; set; } = [];
}

public sealed class PaymentMethod
{
    public long Id { get; set; }
    public string MethodType { get; set; } = "";
    public string DisplayLabel { get; set; } = "";
    public string CardBrand { get; set; } = "";
    public string CardLast4 { get; set; } = "";
    /// <summary>
    /// Expiry month and year are nullable and may be absent.
    /// </summary>
    public int? ExpiryMonth { get; set; }
    public int? ExpiryYear { get; set; }
    public bool IsDefault { get; set; }
    public bool CanDelete { get; set; }
}

public sealed class PaymentMethodActionResponse : ApiResponseBase
{
}
