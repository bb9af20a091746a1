using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DradeZa.FigureSkating.Scoring.WebService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ConfigurationManager = DradeZa.Calvilia.Base.Configuration.Manager.ConfigurationManager;

namespace Shared
{
    /// <summary>
    /// The real service hosted in-process on a free loopback port, in a temp folder that is also
    /// $HOME (so the settings profile goes to temp/.dradeza); the folder is removed afterwards.
    /// </summary>
    public abstract class InProcessServiceTest : IDisposable
    {
        protected static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
        protected readonly DirectoryInfo _dir;
        protected readonly int _port = TestEnvironment.FreePort();
        protected IHost _host;
        private readonly string _oldDir = Directory.GetCurrentDirectory();
        private readonly string _oldHome = Environment.GetEnvironmentVariable("HOME");

        protected InProcessServiceTest(string tempPrefix)
        {
            _dir = Directory.CreateTempSubdirectory(tempPrefix);
            Environment.SetEnvironmentVariable("HOME", _dir.FullName);
        }

        /// <summary>Starts the host from the temp folder, where appsettings.json must already be.</summary>
        protected async Task StartHostInFolder()
        {
            Directory.SetCurrentDirectory(_dir.FullName);
            _host = Program.CreateHostBuilder([]).Build();
            await _host.StartAsync();
        }

        public virtual void Dispose()
        {
            if (_host != null)
            {
                _host.StopAsync().Wait();
                _host.Services.GetService<ConfigurationManager>()?.Dispose();
                _host.Dispose();
            }
            Thread.Sleep(1500); // state files are written debounced, 1 s after the last change
            Directory.SetCurrentDirectory(_oldDir);
            Environment.SetEnvironmentVariable("HOME", _oldHome);
            _dir.Delete(true);
        }
    }
}
