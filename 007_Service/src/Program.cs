/*
 * Hosts ClientWorker as a background service until shutdown, runnable as a Windows service,
 * logging to console and, on Windows, the event log.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SolvaDor.Client.Service;

var builder = Host.CreateApplicationBuilder(args);

builder.Services.AddWindowsService(o => o.ServiceName = "solvador-client");

builder.Logging.ClearProviders();
builder.Logging.AddConsole();
if (OperatingSystem.IsWindows()) builder.Logging.AddEventLog(o => o.SourceName = "solvador-client");
// Categories beginning with "Microsoft" log only warnings and above, hiding routine host messages.
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);

builder.Services.AddHostedService<ClientWorker>();

await builder.Build().RunAsync();
