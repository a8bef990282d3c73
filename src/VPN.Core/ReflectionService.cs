/*
 * Collects an object's routes: each instance member, public or not, that carries RoutingAttribute
 * becomes a Route tying the attribute's name to that member on that object. A null object gives an
 * empty list. Router.AddAllRoutes consumes the list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Dalrotia.Messaging
{
    public class Route
    {
        public string Name { get; set; }

        public object Target { get; set; }

        public MemberInfo Member { get; set; }
    }

    public class ReflectionService
    {
        public ReflectionService(object target)
        {
            this.Routes = target == null
                ? new List<Route>()
                : target.GetType()
                    .GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .SelectMany(member => member.GetCustomAttributes<RoutingAttribute>()
                        .Select(routing => new Route { Name = routing.Route, Target = target, Member = member }))
                    .ToList();
        }

        public IReadOnlyList<Route> Routes { get; }
    }
}
