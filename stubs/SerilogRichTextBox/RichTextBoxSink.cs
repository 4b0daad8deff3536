// Stands in for the Serilog sink that writes to a WPF RichTextBox (no package for it is served):
// each event is formatted with the output template and appended on the box's dispatcher. Themes
// are not applied.
using System.IO;
using System.Windows.Controls;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;
using Serilog.Sinks.RichTextBox.Themes;

namespace Serilog
{
    public static class RichTextBoxLoggerConfigurationExtensions
    {
        public static LoggerConfiguration RichTextBox(this LoggerSinkConfiguration sinkConfiguration, RichTextBox richTextBox,
            LogEventLevel restrictedToMinimumLevel = LogEventLevel.Verbose,
            string outputTemplate = "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}",
            RichTextBoxTheme theme = null)
        {
            return sinkConfiguration.Sink(new RichTextBoxSink(richTextBox, new MessageTemplateTextFormatter(outputTemplate)), restrictedToMinimumLevel);
        }

        private class RichTextBoxSink : ILogEventSink
        {
            private readonly RichTextBox Box;
            private readonly MessageTemplateTextFormatter Formatter;

            public RichTextBoxSink(RichTextBox box, MessageTemplateTextFormatter formatter)
            {
                Box = box;
                Formatter = formatter;
            }

            public void Emit(LogEvent logEvent)
            {
                var writer = new StringWriter();
                Formatter.Format(logEvent, writer);
                Box.Dispatcher.BeginInvoke(new System.Action(() => Box.AppendText(writer.ToString())));
            }
        }
    }
}

namespace Serilog.Sinks.RichTextBox.Themes
{
    public class RichTextBoxTheme
    {
    }

    public class RichTextBoxConsoleTheme : RichTextBoxTheme
    {
        public static RichTextBoxConsoleTheme Colored { get; } = new RichTextBoxConsoleTheme();
    }
}
