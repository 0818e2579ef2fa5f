/*
 * Holds a websocket message (action, text, user and group ids, recipients) and converts it to and
 * from JSON with JavaScriptSerializer.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Westwind.WebConnection
{
    [System.Diagnostics.DebuggerDisplay("{action} - {message}")]
    public class SocketMessage
    {
        /// <summary>
        /// Starts as an empty list, so serializing a message with no recipients writes an empty
        /// array, not null.
        /// </summary>
        public List<WebSocketRecipient> recipients { get; set; } = new List<WebSocketRecipient>();

        public string userId { get; set; }

        public string groupId { get; set; }

        public string action { get; set; }

        public string message { get; set; }
        
        public string ToJson(object value = null)
        {
            var ser = new JavaScriptSerializer();

            // With no argument the message serializes itself; any other object passed in is
            // serialized instead.
            if (value == null)
                value = this;

            return ser.Serialize(value);
        }

        public static SocketMessage FromJson(string json)
        {
            var ser = new JavaScriptSerializer();
            return ser.Deserialize<SocketMessage>(json);
        }
    }
}
