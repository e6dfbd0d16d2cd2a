/*
 * Holds one message's header fields and loads its body lazily. The first read of Text with a
 * non-empty MessageID blocks on Global.API.GetMessage and caches the result. DateTime.MinValue
 * marks a date as unset, which ReadStatus and ToString treat as unread.
 */
using RenbeNex.Application.Contracts;

namespace PelriVan;

public class TCMessage
{
    public Guid MessageID;
    public Guid PatID;
    public bool dir;
    public DateTime sentDate = DateTime.MinValue;
    public DateTime readDate = DateTime.MinValue;
    public Guid? scanID;
    public string PatName { get; set; } = "";
    public string Subject { get; set; } = "";

    private string? _text;
    public string Text
    {
        get
        {
            if (_text == null && MessageID != Guid.Empty)
            {
                // A failed fetch is logged and leaves _text null, so the next read tries again.
                // Assigning Text first skips the fetch entirely.
                try { _text = System.Threading.Tasks.Task.Run(() => Global.API.GetMessage(MessageID)).GetAwaiter().GetResult().Text; }
                catch (Exception ex) { Global.ErrorLog($"TCMessage.Text - {ex}", true); }
            }
            return _text ?? "";
        }
        set { _text = value; }
    }

    public string ReadStatus  => readDate != DateTime.MinValue ? "Read" : "";
    public string SentDateStr => sentDate.ToString("MM/dd/yy");

    public override string ToString() =>
        (readDate == DateTime.MinValue ? "unread" : "read") + " " + sentDate.ToString() + " " + PatName + " " + Subject;
}
