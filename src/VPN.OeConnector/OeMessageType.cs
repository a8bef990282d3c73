/*
 * Kinds of message; OeWebSocket accepts only Response messages as replies.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dalrotia.VPN.OeConnector
{
    public enum OeMessageType
    {
        Request,
        Response,
        Notification
    }
}
