/*
 * Converts between raw text and the JSON shape with service, method and data used on the message
 * channel. Text that is not JSON unpacks to an envelope with null ServiceName and Message, which
 * Router ignores. Pack always addresses the envelope to Router.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dalrotia.Messaging
{
    public class Message
    {
        [JsonProperty("method")]
        public string Method { get; set; }

        [JsonProperty("data")]
        public JToken Data { get; set; }
    }

    public class Envelope
    {
        public string ServiceName { get; private set; }

        public Message Message { get; private set; }

        public static Envelope Unpack(string text)
        {
            try
            {
                var json = JObject.Parse(text);
                return new Envelope { ServiceName = (string)json["service"], Message = json["message"]?.ToObject<Message>() };
            }
            catch (JsonException)
            {
                return new Envelope();
            }
        }

        public static string Pack(string method, JToken data)
        {
            var message = new JObject { ["method"] = method };
            // With null data the data key is left out, not sent as a JSON null.
            if (data != null)
            {
                message["data"] = data;
            }
            return new JObject { ["service"] = "Router", ["message"] = message }.ToString(Formatting.None);
        }
    }
}
