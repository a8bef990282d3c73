/*
 * Exposes a store purchase that hands off to the upgrade flow of the IUserManagement resolved from
 * the container.
 */
using System.Threading.Tasks;
using Dalrotia.VPN.Core;

namespace Dalrotia.VPN.OeConnector
{
    [DiContainer.Export(typeof(IStore))]
    public class DalrotiaStore : IStore
    {
        public Task Purchase()
        {
            return DiContainer.Resolve<IUserManagement>()?.StartUpgrade();
        }
    }
}
