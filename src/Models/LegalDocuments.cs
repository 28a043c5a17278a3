using System.Text.Json.Serialization;

namespace SolleRia.Windows.Models;

public sealed class LegalDocumentsResponse : ApiResponseBase
{
    public List<LegalDocument> Documents { get; set; } = [];
}

public sealed class LegalDocument
{
    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    public string Version { get; set; } = "";
    /// <summary>
    /// Kept as the raw string from the response, like the other dates.
    /// </summary>
    public string EffectiveDate { get; set; } = "";
    public string HtmlContent { get; set; } = "";
}

public sealed class AccountDeletionResponse : ApiResponseBase
{
    /// <summary>
    /// Kept as the raw string from the response, not parsed into a date.
    /// </summary>
    public string DeletedAtUtc { get; set; } = "";
}
