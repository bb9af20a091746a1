/*
 * Lets an outside caller start and stop the web service through a host that Program builds. The
 * host sits in a static field that every instance shares.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using DradeZa.FigureSkating.Scoring.WebService.Startups;
using System.Threading;

namespace DradeZa.FigureSkating.Scoring.WebService
{
    public class Launcher
    {
        private static IHost _host;

        public async void StartApplication(string[] args)
        {
            _host = Program.CreateHostBuilder(args).Build();
            await _host.RunWithTasksAsync(CancellationToken.None);
        }

        /// <summary>
        /// Relies on StartApplication having already stored the host.
        /// </summary>
        public void StopApplication()
        {
            _host.StopAsync();
        }
    }
}
