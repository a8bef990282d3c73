using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dalrotia.VPN.OeConnector
{
    /// <summary>
    ///     wrapper to read, modify and create oe-message objects.
    /// </summary>
    public class OeMessage
    {
        /// <summary>
        ///     the underlying json object
        /// </summary>
        private JObject messageObject;


        /// <summary>
        ///     request message: command of requests
        ///     response message: reply command
        /// </summary>
        public string Command => messageObject["c"] == null ? messageObject["r"].ToString() : messageObject["c"].ToString();


        /// <summary>
        ///     messages content
        /// </summary>
        public JObject Payload => (JObject)messageObject["p"];


        /// <summary>
        ///     the id of the message
        /// </summary>
        public int Id => (int)(long)(messageObject["i"] ?? messageObject["id"]);


        public OeMessageType Type { get; set; }

        /// <summary>
        ///     create a request message from a command and its payload
        /// </summary>
        public static OeMessage CreateRequest(string command, JObject payload)
        {
            var msg = new OeMessage { messageObject = new JObject { ["c"] = command } };
            msg.Type = OeMessageType.Request;
            msg.messageObject["p"] = payload;
            msg.messageObject["i"] = (uint)System.Environment.TickCount;

            return msg;
        }


        /// <summary>
        ///     create a failed response message.
        /// </summary>
        /// <param name="requestCommand"></param>
        /// <returns></returns>
        public static OeMessage CreateFailedResponse(string requestCommand)
        {
            return new OeMessage
            {
                messageObject = new JObject
                        {
                            ["r"] = requestCommand + ".ERROR",
                        },
                Type = OeMessageType.Response
            };
        }


        /// <summary>
        ///     create a message from a json string
        /// </summary>
        /// <param name="jsonMessage"></param>
        /// <returns></returns>
        public static OeMessage FromString(string jsonMessage)
        {
            var msg = new OeMessage { messageObject = JsonConvert.DeserializeObject<JObject>(jsonMessage) };
            if (msg.messageObject["r"] != null) msg.Type = OeMessageType.Response;
            else if (msg.messageObject["id"] != null) msg.Type = OeMessageType.Notification;
            else msg.Type = OeMessageType.Request;

            return msg;
        }

        /// <summary>
        /// Determines wether or not the message is a response and if it was not successfull
        /// </summary>
        public bool IsErrorResponse()
        {
            return Type == OeMessageType.Response && Command.StartsWith("SERVER.") || Command.EndsWith("ERROR");
        }

        /// <summary>
        /// Determines wether or not the message is a response and was successfull
        /// </summary>
        public bool IsOkResponse()
        {
            return Type == OeMessageType.Response && Command.EndsWith("SUCCESS");
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(messageObject);
        }
    }
}
