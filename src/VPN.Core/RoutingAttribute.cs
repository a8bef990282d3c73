/*
 * Gives a property, method or event its route name; one name may mark several members, as
 * vpn/status does.
 */
using System;

namespace Dalrotia.Messaging
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method | AttributeTargets.Event)]
    public class RoutingAttribute : Attribute
    {
        public RoutingAttribute(string route)
        {
            this.Route = route;
        }

        public string Route { get; }
    }
}
