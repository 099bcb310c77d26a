using System.Text.Json.Serialization;

namespace JalsaRen.Launcher.Services.Api;

// /api/v1/support/tickets
public sealed class SupportTicketsDto
{
    /// <summary>
    /// An empty list, not null, when the body has no items.
    /// </summary>
    public List<SupportTicketDto> Items { get; set; } = new();
    public int UnseenCount { get; set; }
}

public sealed class SupportTicketDto
{
    /// <summary>
    /// Ticket numbers are long here, while bug numbers are int.
    /// </summary>
    public long No { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public TicketAccountDto? Account { get; set; }
    public string? SenderNickname { get; set; }
    public string Kind { get; set; } = string.Empty;
    /// <summary>
    /// Kind and Status default to empty when absent, while their labels stay null.
    /// </summary>
    public string? KindLabel { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? StatusLabel { get; set; }
    public string Body { get; set; } = string.Empty;
    public TicketAnswerDto? Answer { get; set; }
    public bool HasNewAnswer { get; set; }
}

public sealed class TicketAccountDto
{
    public long Id { get; set; }
    public int Number { get; set; }
    public string? Label { get; set; }
}

public sealed class TicketAnswerDto
{
    public string Text { get; set; } = string.Empty;
    public DateTimeOffset At { get; set; }
}

// POST /api/v1/bugs
public sealed class BugCreatedDto
{
    /// <summary>
    /// Read from "ticketNo" as an int, like BugDto.No.
    /// </summary>
    [JsonPropertyName("ticketNo")]
    public int No { get; set; }
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// Nullable here, unlike BugDto.CreatedAt, so a body without it still reads.
    /// </summary>
    public DateTimeOffset? CreatedAt { get; set; }
}

// GET /api/v1/bugs
public sealed class BugListDto
{
    public List<BugDto> Items { get; set; } = new();
    public int UnseenCount { get; set; }
}

public sealed class BugDto
{
    public int No { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string? Steps { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? StaffNote { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
    /// <summary>The server's clock when the list was made.</summary>
    public DateTimeOffset? Now { get; set; }
    public bool HasNewReply { get; set; }
    public int AttachmentsCount { get; set; }
    public int LogsCount { get; set; }
}
