/*
 * Wires up controllers with Newtonsoft JSON, a single shared InposManager, and a CORS policy. Both
 * the CORS policy and an origin filter use the origin list read once in the constructor. Each
 * request passes through the filter, then CORS, routing and the controllers, in that order.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace InposService;

public class Startup
{
    // Origins of the desktop client; the "AllowedOrigins" setting (';' between them) replaces them.
    private readonly string[] _allowedOrigins;

    public Startup(IConfiguration configuration)
    {
        _allowedOrigins = (configuration["AllowedOrigins"] ?? "file://").Split(';');
    }

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddControllers()
            .AddNewtonsoftJson();

        // A single instance serves every request for the process lifetime, so its state persists
        // between calls.
        services.AddSingleton<InposManager>();

        services.AddCors(options =>
        {
            options.AddPolicy("AllowElectron", builder =>
            {
                // Only exact listed origins receive CORS headers; any method or header is then
                // allowed.
                builder.WithOrigins(_allowedOrigins)
                       .AllowAnyMethod()
                       .AllowAnyHeader();
            });
        });

        services.AddLogging();
    }

    public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
    {
        if (env.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
        }

        // A browser names the page's origin on each cross-site POST, even on one CORS lets through unread.
        app.Use(async (context, next) =>
        {
            // A missing Origin header becomes an empty string here.
            var origin = context.Request.Headers.Origin.ToString();
            if (origin.Length == 0 || _allowedOrigins.Contains(origin))
            {
                await next();
                return;
            }
            // Skipping next ends the pipeline with an empty 403, so foreign preflight OPTIONS
            // requests stop here too.
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
        });

        // The filter runs first, so rejected origins never reach CORS or the controllers.
        app.UseCors("AllowElectron");
        app.UseRouting();

        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllers();
        });
    }
}
