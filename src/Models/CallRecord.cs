/*
 * One ended call as the call history stores it: who, which way, when, how long, on which account
 * and how it ended (answered, missed, rejected, busy, cancelled, unanswered or failed).
 */
namespace EvroDor.Models;

public class CallRecord
{
    public int Id { get; set; }
    public string CallId { get; set; } = string.Empty;
    public string Direction { get; set; } = string.Empty;
    public string RemoteNumber { get; set; } = string.Empty;
    public string RemoteName { get; set; } = string.Empty;
    public DateTime StartTime { get; set; }
    public int DurationSeconds { get; set; }
    public string AccountId { get; set; } = string.Empty;
    public string AccountLabel { get; set; } = string.Empty;
    public string Disposition { get; set; } = string.Empty;
}
