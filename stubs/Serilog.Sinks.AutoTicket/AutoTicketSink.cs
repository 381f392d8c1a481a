// Stand-in for Serilog.Sinks.AutoTicket, the maker's error-report client; its service cannot be had.
// A plain stand-in: the sink takes the options and drops every event. With no key embedded the
// product never attaches it.
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog.Sinks.AutoTicket;

public sealed class AutoTicketSinkOptions
{
    public string AppName { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string Environment { get; set; } = "";
    public bool IncludeProperties { get; set; } = true;
}

public static class AutoTicketSinkExtensions
{
    public static LoggerConfiguration AutoTicket(this LoggerSinkConfiguration sinks, string ingestKey,
        Action<AutoTicketSinkOptions>? configure = null, LogEventLevel restrictedToMinimumLevel = LogEventLevel.Error)
    {
        var options = new AutoTicketSinkOptions();
        configure?.Invoke(options);
        return sinks.Sink(new NullSink(), restrictedToMinimumLevel);
    }

    private sealed class NullSink : ILogEventSink
    {
        public void Emit(LogEvent logEvent) { }
    }
}
