/*
 * Awaits a task and logs any exception through Serilog instead of letting it escape to
 * fire-and-forget callers.
 */
using System;
using System.Threading.Tasks;
using Serilog;

namespace Dalrotia.VPN.Core
{
    public static class TaskExtensions
    {
        public static async Task CatchAll(this Task task)
        {
            try
            {
                await task;
            }
            catch (Exception e)
            {
                Log.Error(e, "Task failed");
            }
        }
    }
}
