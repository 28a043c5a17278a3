/*
 * Plain data types that System.Text.Json maps to and from the service API's request and response
 * bodies, covering app tokens, customer sign-in, regional options, plans, VPN accounts and
 * servers, certificates, invoices and tickets. Response types inherit ApiResponseBase, so each one
 * carries a success flag, a code and a message next to its own fields. Strings start as empty text
 * or a fixed default, and times stay as text and are not parsed here. Properties marked JsonIgnore
 * are read-only helpers that are neither written nor read by the serializer. They choose between
 * alternative fields, for example an id or a payload.
 */
using System.Text.Json.Serialization;

namespace SolleRia.Windows.Models;

/// <summary>
/// Shared result envelope for every response type here. VpnAccountResponse.IsUsable returns false
/// at once when Success is false.
/// </summary>
public class ApiResponseBase
{
    public bool Success { get; set; }
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class AppTokenRequest
{
    public string AppKey { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string AppVersion { get; set; } = "";
    /// <summary>
    /// Sent as "en" unless the caller sets another locale.
    /// </summary>
    public string LocaleCode { get; set; } = "en";
}

public sealed class AppTokenResponse : ApiResponseBase
{
    public string AccessToken { get; set; } = "";
    public string AppKey { get; set; } = "";
    public string AppName { get; set; } = "";
    public long AppId { get; set; }
    public string PlatformCode { get; set; } = "";
    public string ApiBaseUrl { get; set; } = "";
    public string SalesChannelUrl { get; set; } = "";
    /// <summary>
    /// These defaults stay only when the payload leaves out the field: polling push and an "Active"
    /// runtime state.
    /// </summary>
    public string PushProvider { get; set; } = "Polling";
    public bool PushEnabled { get; set; }
    public string RuntimeState { get; set; } = "Active";
    public string RuntimeStateMessage { get; set; } = "";
    public string ExpiresAtUtc { get; set; } = "";
    /// <summary>
    /// Version codes are plain integers and stay 0 when absent, so any comparison against them must
    /// treat 0 as unknown.
    /// </summary>
    public int LatestVersionCode { get; set; }
    public int MinimumSupportedVersionCode { get; set; }
    public string LatestVersionName { get; set; } = "";
    public string UpdateMessage { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public long? WhiteLabelBrandId { get; set; }
}

public sealed class CustomerLoginRequest
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string DeviceId { get; set; } = "";
}

public sealed class CustomerRegisterRequest
{
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string PhoneNumber { get; set; } = "";
    public string CountryCode { get; set; } = "";
    public string LocaleCode { get; set; } = "en";
    /// <summary>
    /// Left out of the request body when null, so a missing currency preference is not sent. The
    /// other strings are written even when empty.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PreferredCurrencyCode { get; set; }
    public string DeviceId { get; set; } = "";
}

public sealed class CustomerAuthResponse : ApiResponseBase
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public string AccessTokenExpiresAtUtc { get; set; } = "";
    public string RefreshTokenExpiresAtUtc { get; set; } = "";
    public long CustomerId { get; set; }
    public string Email { get; set; } = "";
    public bool EmailVerified { get; set; }
    public bool RequiresEmailVerification { get; set; }
}

public sealed class RefreshRequest
{
    public string RefreshToken { get; set; } = "";
    public string DeviceId { get; set; } = "";
}

public sealed class RefreshResponse : ApiResponseBase
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public string AccessTokenExpiresAtUtc { get; set; } = "";
    public string RefreshTokenExpiresAtUtc { get; set; } = "";
}

public sealed class ChangePasswordRequest
{
    public string CurrentPassword { get; set; } = "";
    public string NewPassword { get; set; } = "";
    public string DeviceId { get; set; } = "";
}

public sealed class RegionalContextResponse : ApiResponseBase
{
    public string SelectedCountryCode { get; set; } = "";
    public string EffectiveLocaleCode { get; set; } = "en";
    public string EffectiveCurrencyCode { get; set; } = "";
    public string DefaultCountryCode { get; set; } = "";
    public string DefaultLocaleCode { get; set; } = "en";
    public string DefaultCurrencyCode { get; set; } = "";
    public bool RequirePhoneNumber { get; set; }
    public bool RequireEmailVerification { get; set; }
    /// <summary>
    /// Registration counts as enabled unless the payload sets it to false.
    /// </summary>
    public bool RegistrationEnabled { get; set; } = true;
    public List<CountryOption> Countries { get; set; } = new();
    public List<LocaleOption> Locales { get; set; } = new();
    public List<CurrencyOption> Currencies { get; set; } = new();
    /// <summary>
    /// The default dictionary ignores case in its keys, so "Title" and "title" find the same entry.
    /// </summary>
    public Dictionary<string, string> Texts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class CountryOption
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string DefaultCurrencyCode { get; set; } = "";
    public string CallingCode { get; set; } = "";
    /// <summary>
    /// Uses DisplayName when it is not blank, or else builds "Name (Code)". For example, Name
    /// "Germany" with Code "DE" gives "Germany (DE)". ToString returns the same text for any
    /// control or formatting that calls it.
    /// </summary>
    public string Label => !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName : $"{Name} ({Code})";
    public override string ToString() => Label;
}

public sealed class LocaleOption
{
    public string Code { get; set; } = "en";
    public string NativeName { get; set; } = "English";
    public bool IsRightToLeft { get; set; }
    /// <summary>
    /// Always adds the code in brackets. NativeName "Deutsch" with Code "de" gives "Deutsch (de)",
    /// and a blank NativeName gives "de (de)".
    /// </summary>
    public string Label => $"{(string.IsNullOrWhiteSpace(NativeName) ? Code : NativeName)} ({Code})";
    public override string ToString() => Label;
}

public sealed class CurrencyOption
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Symbol { get; set; } = "";
    /// <summary>
    /// Two decimal places unless the payload gives another count.
    /// </summary>
    public int DecimalPlaces { get; set; } = 2;
    public bool IsDefault { get; set; }
}

public sealed class PlanListResponse : ApiResponseBase
{
    public string SelectedCountryCode { get; set; } = "";
    public string EffectiveLocaleCode { get; set; } = "en";
    public string EffectiveCurrencyCode { get; set; } = "";
    public List<Plan> Plans { get; set; } = new();
}

public sealed class Plan
{
    public int ProductId { get; set; }
    public int ProductPriceId { get; set; }
    [JsonIgnore]
    public int Id => ProductPriceId > 0 ? ProductPriceId : ProductId;
    public int MaxConnections { get; set; } = 1;
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string BillingCycle { get; set; } = "Monthly";
    public string CurrencyCode { get; set; } = "USD";
    public double SetupFee { get; set; }
    public double RecurringAmount { get; set; }
    public double DueToday { get; set; }
    [JsonIgnore]
    public bool IsZeroCost => RecurringAmount <= 0.0001 && DueToday <= 0.0001;
    public string ServerAccessMode { get; set; } = "All";
    public List<long> AllowedServerIds { get; set; } = new();
    public string StoreProvider { get; set; } = "";
    public string StoreProductId { get; set; } = "";
    public string StoreBasePlanId { get; set; } = "";
    public string StoreOfferId { get; set; } = "";
    /// <summary>
    /// Null when the store gives no reference price, which is not the same as a price of zero.
    /// </summary>
    public double? StoreReferencePrice { get; set; }
    public string StoreReferenceCurrencyCode { get; set; } = "";
    public long? WhiteLabelBrandId { get; set; }
    public bool StoreSubscription { get; set; }
}

public sealed class VpnAccountResponse : ApiResponseBase
{
    public long HubProvisioningId { get; set; }
    public long SelfHostedServiceId { get; set; }
    public bool IsAddon { get; set; }
    public long? ParentServiceId { get; set; }
    public long? SubscriptionAddonId { get; set; }
    public int ProductId { get; set; }
    public int? ProductPriceId { get; set; }
    public int? ProductAddonId { get; set; }
    public int? ProductAddonPriceId { get; set; }
    public bool StoreManaged { get; set; }
    public double RecurringAmount { get; set; }
    public bool CancellationPending { get; set; }
    public long? CancellationRequestId { get; set; }
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Status { get; set; } = "";
    public string AccessState { get; set; } = "";
    public string AccessMessage { get; set; } = "";
    public string EntitlementEndsAtUtc { get; set; } = "";
    public string ServerAccessMode { get; set; } = "All";
    public int MaxConnections { get; set; } = 1;
    public string ProductName { get; set; } = "";
    public string BillingCycle { get; set; } = "";
    public string CurrencyCode { get; set; } = "";
    public string BillingProvider { get; set; } = "Web";
    public string StoreSubscriptionState { get; set; } = "";
    public string NextDueAtUtc { get; set; } = "";
    public string CancellationType { get; set; } = "";
    public List<long> AllowedServerIds { get; set; } = new();
    [JsonIgnore]
    public long Id => SelfHostedServiceId > 0 ? SelfHostedServiceId : HubProvisioningId;
    [JsonIgnore]
    public bool HasUsableCredentials => !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrEmpty(Password);
    [JsonIgnore]
    public bool IsUsable
    {
        // Decides usability from status keywords, with a fallback on ids and credentials. The
        // order of the keyword checks matters.
        get
        {
            if (!Success)
                return false;

            // Joins both state fields into one lowercase string, so a keyword in either field
            // matches. For example, "Active" and "Suspended" become "active suspended".
            var accessState = $"{AccessState} {Status}".ToLowerInvariant();
            // Negative words are checked first because the matching uses substrings. "inactive"
            // contains "active", so the positive check would otherwise accept it. In the example
            // above, "suspended" matches here and the account is refused.
            if (new[] { "inactive", "cancelled", "canceled", "expired", "terminated", "deleted", "closed", "refunded",
                "suspended", "suspend", "blocked", "denied", "locked", "disabled" }
                .Any(accessState.Contains))
                return false;
            // The positive words include trial, grace and past-due states, so those accounts still
            // count as usable.
            if (new[] { "active", "enabled", "allowed", "trial", "grace", "past due", "past_due" }
                .Any(accessState.Contains))
                return true;
            // Pending or provisioning states are refused only when nothing above has matched.
            if (new[] { "pending", "awaiting", "unpaid order", "provisioning" }.Any(accessState.Contains))
                return false;

            // When no keyword is found, as with empty states, the account is usable if it has
            // credentials or any positive id. For example, ProductId 5 alone gives true.
            return HasUsableCredentials || Id > 0 || ProductId > 0 || (ProductPriceId ?? 0) > 0;
        }
    }
}

public sealed class VpnAccountsResponse : ApiResponseBase
{
    [JsonIgnore]
    public IEnumerable<VpnAccountResponse> AllAccounts => Accounts.Concat(Services).Concat(VpnAccounts)
        .Concat(VpnServices).Concat(Items);
    public bool HasServices { get; set; }
    public List<VpnAccountResponse> Accounts { get; set; } = new();
    public List<VpnAccountResponse> Services { get; set; } = new();
    public List<VpnAccountResponse> VpnAccounts { get; set; } = new();
    public List<VpnAccountResponse> VpnServices { get; set; } = new();
    public List<VpnAccountResponse> Items { get; set; } = new();
}

public sealed class PlanChangeRequest
{
    public int ProductId { get; set; }
    public int ProductPriceId { get; set; }
}

public sealed class PlanChangeResponse : ApiResponseBase
{
    public long ServiceId { get; set; }
    public long? TicketId { get; set; }
    public string TicketNumber { get; set; } = "";
    /// <summary>
    /// Keeps "Plan change" when the response gives no direction.
    /// </summary>
    public string Direction { get; set; } = "Plan change";
}

public sealed class CancellationRequest
{
    /// <summary>
    /// A request sends "EndOfPeriod" unless the caller picks another type.
    /// </summary>
    public string CancellationType { get; set; } = "EndOfPeriod";
    public string Reason { get; set; } = "";
}

public sealed class CancellationResponse : ApiResponseBase
{
    public long ServiceId { get; set; }
    public long? RequestId { get; set; }
    public string Status { get; set; } = "";
    public string CancellationType { get; set; } = "";
    public string EffectiveAtUtc { get; set; } = "";
}

public sealed class ServerListResponse : ApiResponseBase
{
    public List<VpnServer> Servers { get; set; } = new();
}

public sealed class VpnServer
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string CountryCode { get; set; } = "";
    public string CountryName { get; set; } = "";
    public string CountryIconUrl { get; set; } = "";
    public string City { get; set; } = "";
    public bool Dedicated { get; set; }
    public bool Active { get; set; }
    public bool IsDedicated { get; set; }
    public bool IsActive { get; set; }
    public string HostName { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public List<VpnCertificate> Certificates { get; set; } = new();
    [JsonIgnore]
    public bool IsEnabled => Active || IsActive;
    [JsonIgnore]
    public string DisplayName => (string.IsNullOrWhiteSpace(CountryName) ? Name : CountryName) + (string.IsNullOrWhiteSpace(City) ? "" : " · " + City);
    public override string ToString() => DisplayName;
}

public sealed class VpnCertificate
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Fixes the JSON name as "protocol" whatever naming policy the serializer uses.
    /// </summary>
    [JsonPropertyName("protocol")]
    public string Protocol { get; set; } = "";
    /// <summary>
    /// Treated as "All" when the payload gives no platform.
    /// </summary>
    public string Platform { get; set; } = "All";
    public string DownloadFileName { get; set; } = "";
}

public sealed class CertificateResponse : ApiResponseBase
{
    public string FileName { get; set; } = "";
    public string ContentType { get; set; } = "";
    public string Base64Content { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string ContentBase64 { get; set; } = "";
    public string FileBase64 { get; set; } = "";
    public string Content { get; set; } = "";
    public string ConfigContent { get; set; } = "";
    public string OvpnContent { get; set; } = "";
    public string Sha256Hex { get; set; } = "";
    [JsonIgnore]
    public string EncodedPayload => new[] { Base64Content, ContentBase64, FileBase64 }.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";
    [JsonIgnore]
    public string RawPayload => new[] { Content, ConfigContent, OvpnContent }.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";
}

public sealed class InvoicePurchasePrepareRequest
{
    public int ProductPriceId { get; set; }
    /// <summary>
    /// Null when a new service is being bought. When set, it names the service the invoice is for.
    /// </summary>
    public long? ExistingServiceId { get; set; }
    public bool AllowStoreBillingMigration { get; set; }
}

public sealed class InvoicePurchasePrepareResponse : ApiResponseBase
{
    public long CustomerId { get; set; }
    public long ServiceId { get; set; }
    public long InvoiceId { get; set; }
    public string InvoiceNumber { get; set; } = "";
    public int ProductId { get; set; }
    public int ProductPriceId { get; set; }
    public double InvoiceTotal { get; set; }
    public string CurrencyCode { get; set; } = "USD";
    public string PaymentUrl { get; set; } = "";
    public string PaymentUrlExpiresAtUtc { get; set; } = "";
    public bool ReusedPendingOrder { get; set; }
}

public sealed class InvoiceListResponse : ApiResponseBase
{
    public List<Invoice> Invoices { get; set; } = new();
}

/// <summary>
/// Inherits the response envelope, so one invoice can also serve as a response of its own with
/// Success, Code and Message.
/// </summary>
public sealed class Invoice : ApiResponseBase
{
    public long Id { get; set; }
    public string InvoiceNumber { get; set; } = "";
    public string Status { get; set; } = "";
    public double Total { get; set; }
    public double BalanceDue { get; set; }
    public string CurrencyCode { get; set; } = "USD";
    public string PaymentUrl { get; set; } = "";
    public string PaymentProvider { get; set; } = "";
    public string IssuedAtUtc { get; set; } = "";
    public string DueAtUtc { get; set; } = "";
    public string PaidAtUtc { get; set; } = "";
    public List<InvoiceLine> Lines { get; set; } = new();
}

public sealed class InvoiceLine
{
    public long Id { get; set; }
    public long? ServiceId { get; set; }
    public string Description { get; set; } = "";
    public double Quantity { get; set; }
    public double UnitAmount { get; set; }
    public double LineTotal { get; set; }
}

public sealed class TicketListResponse : ApiResponseBase
{
    public List<Ticket> Tickets { get; set; } = new();
}

public sealed class Ticket
{
    public long Id { get; set; }
    public string TicketNumber { get; set; } = "";
    public int DepartmentId { get; set; }
    public string DepartmentName { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Status { get; set; } = "";
    /// <summary>
    /// Priority is "Medium" unless the payload sets another.
    /// </summary>
    public string Priority { get; set; } = "Medium";
    public string OpenedAtUtc { get; set; } = "";
    public string LastUpdatedAtUtc { get; set; } = "";
    public List<TicketMessage> Messages { get; set; } = new();
}

public sealed class TicketMessage
{
    public long Id { get; set; }
    public string SenderType { get; set; } = "";
    public string MessageBody { get; set; } = "";
    public bool AiGenerated { get; set; }
    /// <summary>
    /// Both AI flags are kept as separate fields and nothing here combines them.
    /// </summary>
    public bool IsAiGenerated { get; set; }
    public string CreatedAtUtc { get; set; } = "";
}
