/*
 * Names one message target: a value whose type defaults to group.
 */
namespace Westwind.WebConnection
{
    public class WebSocketRecipient
    {
        public string value { get; set; }

        public RecipientsTypes type { get; set; } = RecipientsTypes.group;
    }
}
