/*
 * Request and response shapes for support tickets and live chat: department lists, ticket creation
 * and replies, a single ticket result, and a chat conversation with its messages.
 */
using System.Text.Json.Serialization;

namespace SolleRia.Windows.Models;

public sealed class TicketDepartmentsResponse : ApiResponseBase
{
    public List<TicketDepartment> Departments { get; set; } = [];
}

public sealed class TicketDepartment
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Returning Name makes a department show as its name wherever it is turned to text, such as in
    /// a list control.
    /// </summary>
    public override string ToString() => Name;
}

public sealed class CreateTicketRequest
{
    public int DepartmentId { get; set; }
    public string Subject { get; set; } = "";
    /// <summary>
    /// A new ticket is Medium priority unless set otherwise.
    /// </summary>
    public string Priority { get; set; } = "Medium";
    public string Message { get; set; } = "";
}

public sealed class TicketReplyRequest
{
    public string Message { get; set; } = "";
}

public sealed class TicketResponse : ApiResponseBase
{
    public Ticket? Ticket { get; set; }
}

public sealed class LiveChatResponse : ApiResponseBase
{
    public long? ConversationId { get; set; }
    public string Status { get; set; } = "";
    public List<LiveChatMessage> Messages { get; set; } = [];
}

public sealed class LiveChatMessage
{
    public string SenderType { get; set; } = "";
    public string Body { get; set; } = "";
    public string CreatedAtUtc { get; set; } = "";
}

public sealed class LiveChatSendRequest
{
    public string Message { get; set; } = "";
    /// <summary>
    /// Sends en as the locale unless set otherwise.
    /// </summary>
    public string LocaleCode { get; set; } = "en";
}
