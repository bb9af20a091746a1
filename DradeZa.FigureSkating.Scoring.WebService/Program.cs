/*
 * Builds the web host. It binds the listening addresses from appsettings.json and uses Startup,
 * and Main runs the host and then disposes the configuration manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DradeZa.FigureSkating.Scoring.WebService;

public class Program
{
    public static IHostBuilder CreateHostBuilder(string[] args) => Host.CreateDefaultBuilder(args)
        .ConfigureWebHostDefaults(webBuilder =>
        {
            // Read separately from the host's own configuration, from the current directory. The
            // file is required and is not reloaded when it changes.
            var config = new ConfigurationBuilder().SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: false).Build();

            var protocol = config.GetValue<string>("Host:Protocol");
            var ipAddresses = config.GetValue<string>("Host:IpAddress");
            var port = config.GetValue<string>("Host:Port");

            var ipAddressList = ipAddresses.Split(";");

            var addresses = new List<string>();
            ipAddressList.ForEach(t => { addresses.Add($"{protocol}://{t}:{port}"); });

            webBuilder.UseStartup<Startup>();
            webBuilder.UseUrls(addresses.ToArray());
        });

    public static void Main(string[] args)
    {
        var host = CreateHostBuilder(args).Build();
        var configurationManager = host.Services.GetService<DradeZa.Calvilia.Base.Configuration.Manager.ConfigurationManager>();
        host.Run();
        // Runs only after Run returns at shutdown, and is skipped if no manager is registered.
        configurationManager?.Dispose();
    }
}
