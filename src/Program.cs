using Microsoft.Extensions.Hosting.WindowsServices;
using Serilog.Extensions.Logging;
using TalviVex;
using TalviVex.Helpers;
using TalviVex.Models;
using TalviVex.Services;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    // A Windows service starts in System32, so the status page is looked up beside the exe.
    ContentRootPath = WindowsServiceHelpers.IsWindowsService() ? AppContext.BaseDirectory : null
});
builder.Host.UseWindowsService(options => options.ServiceName = "CleanReadConnect");
// The updater's health check calls this port.
builder.WebHost.UseUrls("http://localhost:5049");

AppPaths.EnsureCreated();
var settings = new LocalSettings();
var memoryLog = new MemoryLog();

// Debug messages pass only while the status page's switch is on; it is read on every message.
Func<LogLevel, bool> debugSwitch = level => level >= LogLevel.Information || settings.LoggingEnabled;
builder.Logging.SetMinimumLevel(LogLevel.Debug);
builder.Logging.AddFilter(debugSwitch);
builder.Logging.AddFile(Path.Combine(AppPaths.LogsDir, "CleanReadConnect-{Date}.log"), LogLevel.Debug);
// The file log brings a rule of its own, which would otherwise win over the switch.
builder.Logging.AddFilter<SerilogLoggerProvider>(debugSwitch);
builder.Logging.AddProvider(memoryLog);

builder.Services.AddSingleton(sp => sp.GetRequiredService<IConfiguration>().GetSection("Config").Get<Config>() ?? new Config());
builder.Services.AddSingleton<IRestHelper, RestHelper>();
builder.Services.AddSingleton(settings);
builder.Services.AddSingleton(memoryLog);
builder.Services.AddSingleton<UpdateService>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<UpdateService>());

var app = builder.Build();
app.UseDefaultFiles();
app.UseStaticFiles();
app.MapLocalEndpoints();
app.MapStatusEndpoints();
app.Run();
