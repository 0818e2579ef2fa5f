namespace Westwind.WebConnection
{
    /// <summary>
    /// What a WebSocketRecipient value names: a socket's group or its user.
    /// </summary>
    public enum RecipientsTypes
    {
        group,
        user
    }
}
