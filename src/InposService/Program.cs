/*
 * Entry point that builds and runs a web host whose pipeline Startup defines. The host can run as
 * a Windows service and listens only on localhost port 5680. Logging goes to the console and the
 * debug output only.
 */
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace InposService;

public class Program
{
    public static void Main(string[] args)
    {
        // UTF-8 is set before the host is built, so console log output uses it from the first
        // line.
        Console.OutputEncoding = Encoding.UTF8;
        Console.InputEncoding = Encoding.UTF8;

        CreateHostBuilder(args).Build().Run();
    }

    public static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .UseWindowsService()
            .ConfigureWebHostDefaults(webBuilder =>
            {
                webBuilder.UseStartup<Startup>();
                // Binding to localhost keeps the API unreachable from other machines.
                webBuilder.UseUrls("http://localhost:5680");
            })
            .ConfigureLogging(logging =>
            {
                // Drops every provider the default builder added, leaving only the two added
                // below.
                logging.ClearProviders();
                logging.AddConsole();
                logging.AddDebug();
            });
}
