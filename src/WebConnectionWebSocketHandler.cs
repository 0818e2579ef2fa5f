/*
 * Manages WebSocket connections over HTTP requests by keeping one handler object per open socket
 * in a shared static dictionary keyed by a GUID Id. CreateSocket builds a handler from the groupid
 * and userid query values, hands it to ASP.NET to upgrade the connection and registers it.
 * SendMessage decodes a SocketMessage and delivers its JSON to every registered socket that
 * matches its recipients, or to all sockets when it has none. Incoming socket text is either
 * rebroadcast or posted to a site URL built from SiteBaseUrl. OnClose removes the socket so later
 * sends skip it.
 */
using Microsoft.Web.WebSockets;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Script.Serialization;

namespace Westwind.WebConnection
{
    /// <summary>
    /// Websocket Client handler that processes requests and sends messages to 
    /// the relevant connected web socket clients. The whole affair is a little
    /// convoluted due to the fact that the IIS module is fired with every request
    /// and to reconcile web socket messages across the different HTTP requests
    /// we keep socket objects in memory and dispatch to them based on as ID
    /// you can pass or to all connected clients.
    /// </summary>
    public class WebConnectionWebSocketHandler : WebSocketHandler
    {
        // set only on inital connect
        public string SiteBaseUrl { get; set; }

        /// <summary>
        /// Assigned a new GUID string in the constructor and used as the ActiveSockets key.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Matched against group recipients in SendMessage; stays null when the groupid query value
        /// is absent.
        /// </summary>
        public string GroupId { get; set; }

        public string UserId { get; set; }

        /// <summary>
        /// HttpHandler entry point that fires to create a web socket
        /// This handler is the entry point where you need to start a client
        /// connection to.
        /// </summary>
        /// <param name="context"></param>
        public static void CreateSocket(HttpContext context)
        {
            // A missing query value yields null, which SendMessage treats the same as an empty
            // recipient value.
            string groupId = context.Request.QueryString["groupid"];
            string userId = context.Request.QueryString["userid"];
            
            var handler = new WebConnectionWebSocketHandler()
            {
                GroupId = groupId,
                UserId = userId,
                SiteBaseUrl = GetSiteBaseUrl(context)
            };
            context.AcceptWebSocketRequest(handler);
            // Registers right away so sends can reach this handler; OnOpen checks the key again
            // for the same reason.
            lock (ActiveSockets)
                ActiveSockets.Add(handler.Id, handler);
        }

        private static string GetSiteBaseUrl(HttpContext context)
        {
            Uri requestUrl = context.Request.Url;
            var builder = new UriBuilder(requestUrl);

            // override path in case of rewritten url
            builder.Path = context.Request.Path;
            builder.Query = "";
            string baseUrl = builder.Uri.ToString();

            // strip off the handler path
            int index = baseUrl.LastIndexOf("/");
            if (index > 0)
                baseUrl = baseUrl.Substring(0, index);
            if (!baseUrl.EndsWith("/"))
                baseUrl += "/";

            return baseUrl;
        }

        /// <summary>
        /// Shared by every request; all reads and writes lock on the dictionary itself.
        /// </summary>
        internal static Dictionary<string, WebConnectionWebSocketHandler> ActiveSockets =
            new Dictionary<string, WebConnectionWebSocketHandler>();

        private static bool FirstAccess = true;
        public WebConnectionWebSocketHandler()
        {
            Id = Guid.NewGuid().ToString();

            if (FirstAccess)
                FirstAccess = false;
        }
        

        /// <summary>
        /// HttpHandler entry point for SendMessage calls. Called from the web client
        /// to forward the incoming message to all valid listeners.
        /// 
        /// This is the main public method you end up sending message with.
        /// </summary>
        /// <param name="context"></param>
        public static void SendMessageHandler(HttpContext context)
        {
            string json;
            // The buffered stream lets the whole JSON body be read in one pass before routing.
            Stream inputStream = context.Request.GetBufferedInputStream();
            using (var serverReader = new StreamReader(inputStream))
            {
                json = serverReader.ReadToEnd();
            }

            SendMessage(json);

        }

        /// <summary>
        /// Takes a message and routes it to matching targets based
        /// on the routing properties in the SocketMessage object.
        /// </summary>
        /// <param name="message"></param>
        public static void SendMessage(SocketMessage message)
        {
            string messageJson = message.ToJson();

            // make a copy and use that to send messages to avoid collections unable to long during send
            List<KeyValuePair<string, WebConnectionWebSocketHandler>> activeSockets;
            // Iterating over a snapshot lets Send run outside the lock while OnOpen and OnClose
            // still change the dictionary.
            lock (ActiveSockets)
                activeSockets = ActiveSockets.ToList();
            
            foreach (var socketKey in activeSockets)
            {
                var socket = socketKey.Value;
                // Only a non-empty recipients list filters; a null or empty list sends to every
                // socket.
                if (message.recipients != null && message.recipients.Count>0)
                {
                    bool found = false;
                    foreach (var recipient in message.recipients)
                    {
                        // Turns an empty value into null so it matches sockets opened without
                        // groupid or userid; the JSON was already built, so this change is not
                        // sent.
                        if (recipient.value == string.Empty)
                            recipient.value = null;

                        // One matching group or user recipient is enough; for example, recipients
                        // group "a" and user "u1" reach a socket in group "a" with any user.
                        if (recipient.type == RecipientsTypes.group)
                        {
                            if (socket.GroupId != recipient.value)
                                continue;

                            found = true;
                            break;
                        }
                        else if (recipient.type == RecipientsTypes.user)
                        {
                            if (socket.UserId == recipient.value)
                            {
                                found = true;
                                break;
                            }
                        }
                    }
                    if (!found)
                        continue;
                }

                // Every matching socket gets the same JSON string built once at the start.
                socket.Send(messageJson);
            }
        }

        /// <summary>
        /// Broadcast message from a message JSON string
        /// to all active socket connections
        /// </summary>
        /// <param name="socketMessageJson"></param>
        public static void SendMessage(string socketMessageJson)
        {
            var socketMessage = SocketMessage.FromJson(socketMessageJson);
            SendMessage(socketMessage);
        }


        /// <summary>
        /// When a new connection initializes add it to our list of active sockets
        /// </summary>
        public override void OnOpen()
        {
            // The check avoids a duplicate-key exception when CreateSocket already added this Id.
            lock (ActiveSockets)
                if (!ActiveSockets.ContainsKey(Id))
                    ActiveSockets.Add(Id,this);
        }


        /// <summary>
        /// Handles receiving messages from us as well as ones sent from the browser client.
        /// </summary>
        /// <param name="jsonMessage"></param>
        public override void OnMessage(string jsonMessage)
        {
            WebConnectionHandler handler = WebConnectionHandler.Current;
            
            string url = SiteBaseUrl + "__websocket." +  App.Configuration.WebSocketProcessScriptmap?.Replace(".","");
            
            var serializer = new JavaScriptSerializer();
            var message = serializer.Deserialize(jsonMessage, typeof(SocketMessage)) as SocketMessage;

            // if we're simply broadcasting don't bother calling back
            // into upstream wwWebSocket message handler on FoXPro
            if (message != null)
            {
                // The match ignores case, and a null action never equals "broadcast".
                if (message.action?.ToLower() == "broadcast")
                {
                    // just resend the message
                    SendMessage(jsonMessage);
                    return;
                }
            }
            
            // let the web site take care of the rest of the messages            
            using (var web = new WebClient())
            {
                web.Headers.Add("Content-Type", "application/json");
                // UploadString uses POST and blocks until the site responds, so this socket waits
                // on the site for each message.
                web.UploadString(url, jsonMessage);
            }
        }

        /// <summary>
        /// Removing the Id first means later SendMessage snapshots no longer include this closed
        /// socket.
        /// </summary>
        public override void OnClose()
        {
            try
            {
                // stop delivery to the inactive client
                lock (ActiveSockets)
                    ActiveSockets.Remove(Id);
            }
            catch { }

            // allow Web Sockets to clean up
            base.OnClose();
        }

        public override void OnError()
        {            
            // Errors leave the socket registered; only OnClose removes it from ActiveSockets.
            base.OnError();
        }
    }
}
