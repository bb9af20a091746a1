/*
 * Awaits every registered IStartupTask one after another, then runs the host until it shuts down.
 * An exception from any task ends the method before the host starts.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DradeZa.FigureSkating.Scoring.WebService.Startups
{
    public static class StartupTaskHostExtensions
    {
        public static async Task RunWithTasksAsync(this IHost webHost, CancellationToken cancellationToken)
        {
            IEnumerable<IStartupTask> startupTasks = webHost.Services.GetServices<IStartupTask>();

            foreach (IStartupTask startupTask in startupTasks)
            {
                await startupTask.ExecuteAsync(cancellationToken);
            }

            await webHost.RunAsync(cancellationToken);
        }
    }
}
