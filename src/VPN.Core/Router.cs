/*
 * Dispatches page messages to routed members and sends answers back. Incoming text addressed to
 * Router names a route; Invoke reads or writes the first fitting property or method, and a read
 * value goes back under the same name. Routed events are hooked to an EventRelay, so raising one
 * sends the event's value, or else the route's read value, to the page. Work runs as background
 * tasks whose errors are only logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Dalrotia.VPN.Core;
using Newtonsoft.Json.Linq;
using Serilog;

namespace Dalrotia.Messaging
{
    public class Router
    {
        private readonly IMessenger messenger;
        /// <summary>
        /// Kept in registration order; for a name on several members Invoke takes the first that
        /// fits the message.
        /// </summary>
        private readonly List<Route> routes = new List<Route>();

        public Router(IMessenger messenger)
        {
            this.messenger = messenger;
            this.messenger.MessageReceived += (sender, e) => this.Handle(e.Value).CatchAll();
        }

        public void AddAllRoutes(ReflectionService service)
        {
            foreach (var route in service.Routes)
            {
                this.routes.Add(route);
                // Raised takes (object, EventArgs), so it binds to EventHandler-style events,
                // including ones with EventArgs<T>; CreateDelegate throws for other signatures.
                if (route.Member is EventInfo eventInfo)
                {
                    var relay = new EventRelay { Router = this, Route = route.Name };
                    eventInfo.AddEventHandler(route.Target, Delegate.CreateDelegate(eventInfo.EventHandlerType, relay, typeof(EventRelay).GetMethod(nameof(EventRelay.Raised))));
                }
            }
        }

        private async Task Handle(string text)
        {
            var envelope = Envelope.Unpack(text);
            // Non-JSON text, a missing message or another service is ignored without reply.
            if (envelope.Message == null || envelope.ServiceName != "Router")
            {
                return;
            }

            var name = envelope.Message.Method;
            try
            {
                var result = await this.Invoke(name, envelope.Message.Data);
                if (result.Item1)
                {
                    this.Send(name, result.Item2);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, $"Route {name} failed");
            }
        }

        // Without data: reads the route (a property, or a parameterless method, its Task awaited); with data: writes it.
        // Item1 says whether a value was read.
        private async Task<Tuple<bool, object>> Invoke(string name, JToken data)
        {
            foreach (var route in this.routes.Where(r => r.Name == name))
            {
                // A property fits only if it can go the needed way; a write to the getter-only
                // Status moves on to the next route of that name.
                if (route.Member is PropertyInfo property && (data == null ? property.CanRead : property.CanWrite))
                {
                    if (data == null)
                    {
                        return Tuple.Create(true, property.GetValue(route.Target));
                    }
                    property.SetValue(route.Target, data.ToObject(property.PropertyType));
                    return Tuple.Create(false, (object)null);
                }

                // Matched by parameter count, zero for a read and one for a write, whose data is
                // converted to the parameter type, e.g. vpn/connect's JObject.
                if (route.Member is MethodInfo method && method.GetParameters().Length == (data == null ? 0 : 1))
                {
                    var result = method.Invoke(route.Target, data == null ? null : new[] { data.ToObject(method.GetParameters()[0].ParameterType) });
                    if (result is Task task)
                    {
                        await task;
                        // For Task<T> the awaited result is read from Result; a plain Task gives
                        // null.
                        result = method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result").GetValue(task) : null;
                    }
                    // Only a call without data that returns a value counts as a read: Profile's
                    // Task<UserProfile> does, Disconnect's Task does not.
                    return Tuple.Create(data == null && method.ReturnType != typeof(void) && method.ReturnType != typeof(Task), result);
                }
            }
            return Tuple.Create(false, (object)null);
        }

        private void Send(string name, object value)
        {
            // A null value goes out as an explicit JSON null, so the data key is still present.
            this.messenger.Send(Envelope.Pack(name, value == null ? JValue.CreateNull() : JToken.FromObject(value)));
        }

        private class EventRelay
        {
            public Router Router { get; set; }

            public string Route { get; set; }

            public void Raised(object sender, EventArgs e)
            {
                this.Relay(e).CatchAll();
            }

            private async Task Relay(EventArgs e)
            {
                var type = e?.GetType();
                if (type != null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(EventArgs<>))
                {
                    this.Router.Send(this.Route, type.GetProperty("Value").GetValue(e));
                    return;
                }

                // A plain event triggers a read of its route name: StatusChanged, routed as
                // vpn/status, reads and sends Status, e.g. "Connected".
                var read = await this.Router.Invoke(this.Route, null);
                if (read.Item1)
                {
                    this.Router.Send(this.Route, read.Item2);
                }
                else
                {
                    // With nothing readable, the page still gets a message of that name without
                    // data.
                    this.Router.messenger.Send(Envelope.Pack(this.Route, null));
                }
            }
        }
    }
}
