/*
 * Wires Serilog into web and generic hosts and adds logging for each request. Both
 * UseWelsavelLogger overloads apply the shared base configuration, let the caller adjust a
 * WelsavelLoggerOptions wrapper over it, build those options, and register IHttpContextAccessor.
 * UseWelsavelRequestLogging installs Serilog's request logging middleware with a template that
 * also shows the caller's address and port.
 */
using Welsavel.CommonLogger;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.AspNetCore;
using System;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class WelsavelLoggerExtensions
    {
        public static IWebHostBuilder UseWelsavelLogger(this IWebHostBuilder builder, Action<WelsavelLoggerOptions> options = null)
        {
            return builder.UseSerilog((context, config) =>
                {
                    SerilogConfigration.Build(config);

                    // The web-host callback receives no service provider, so the options get
                    // WelsavelServiceProvider.Empty instead of the app's services.
                    var welsavelOptions = new WelsavelLoggerOptions(config, WelsavelServiceProvider.Empty);
                    options?.Invoke(welsavelOptions);
                    // Build runs only after the caller's action, so it sees every option that
                    // action set.
                    welsavelOptions.Build();
                }).ConfigureServices(services =>
                {
                    services.AddHttpContextAccessor();
                });
        }

        public static IHostBuilder UseWelsavelLogger(this IHostBuilder builder, Action<WelsavelLoggerOptions> options = null)
        {
            return builder.UseSerilog((context, serviceProvider, config) =>
                {
                    SerilogConfigration.Build(config);

                    var welsavelOptions = new WelsavelLoggerOptions(config, serviceProvider);
                    options?.Invoke(welsavelOptions);
                    welsavelOptions.Build();
                }).ConfigureServices(services =>
                {
                    services.AddHttpContextAccessor();
                });
        }


        public static IApplicationBuilder UseWelsavelRequestLogging(this IApplicationBuilder app, string template = "HTTP {RequestMethod} {RequestPath} {RemoteIP}:{RemotePort} responded {StatusCode} in {Elapsed:0.0000}",Action<IDiagnosticContext, HttpContext> enricher=null)
        {
            return app.UseSerilogRequestLogging(opt=>
            {
                opt.MessageTemplate = template;
                opt.EnrichDiagnosticContext = (diagnostic, http) =>
                {
                    diagnostic.Set("RemoteIP",http.Connection.RemoteIpAddress?.IsIPv4MappedToIPv6 == true ? http.Connection.RemoteIpAddress.MapToIPv4().ToString() : http.Connection.RemoteIpAddress?.ToString());
                    diagnostic.Set("RemotePort",http.Connection.RemotePort);
                    // The caller's enricher runs on every request, after RemoteIP and RemotePort
                    // have been set.
                    enricher?.Invoke(diagnostic,http);
                };
            });
        }
        
        
        


    }
}
