// Stand-in for the agent host's SDK: the log (written to the console's error stream), Disposable and the extensions.
using System.Data;
using System.Text.Json;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;

namespace Torritix.GalveVex.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        IDtpLog Trace(string message);
        IDtpLog Verbose(string message);
        IDtpLog Debug(string message);
        IDtpLog Debug(Exception exception);
        IDtpLog Info(string message);
        IDtpLog Info(Exception exception, string message);
        IDtpLog Warning(string message);
        IDtpLog Error(string message);
        IDtpLog Error(Exception exception, string message);
        IDtpLog With(string name, object? value, bool isSerializable = false);
    }

    public sealed class DtpLog(string logId) : IDtpLog
    {
        private IDtpLog Write(string level, string message)
        {
            Console.Error.WriteLine($"{DateTimeOffset.Now:O} {level} [{logId}] {message}");
            return this;
        }

        public IDtpLog Trace(string message) => Write("TRACE", message);
        public IDtpLog Verbose(string message) => Write("VERBOSE", message);
        public IDtpLog Debug(string message) => Write("DEBUG", message);
        public IDtpLog Debug(Exception exception) => Write("DEBUG", exception.ToString());
        public IDtpLog Info(string message) => Write("INFO", message);
        public IDtpLog Info(Exception exception, string message) => Write("INFO", $"{message} {exception.Message}");
        public IDtpLog Warning(string message) => Write("WARNING", message);
        public IDtpLog Error(string message) => Write("ERROR", message);
        public IDtpLog Error(Exception exception, string message) => Write("ERROR", $"{message} {exception.Message}");
        public IDtpLog With(string name, object? value, bool isSerializable = false) =>
            Write("WITH", $"{name} = {(isSerializable ? JsonSerializer.Serialize(value) : value)}");
    }
}

namespace Torritix.GalveVex.Sdk.Common
{
    /// <summary>Runs an action when disposed; a failure of the action is logged, not thrown.</summary>
    public sealed class Disposable(Action onDispose, IDtpLog? log = null) : IDisposable
    {
        public void Dispose()
        {
            try
            {
                onDispose();
            }
            catch (Exception ex)
            {
                log?.Error(ex, "Dispose action failed.");
            }
        }
    }
}

namespace Torritix.GalveVex.Sdk.Common.Utilities.Extensions
{
    public static class Extensions
    {
        /// <summary>Invokes each handler in turn; one that throws does not stop the others.</summary>
        public static void SafeInvoke<T>(this EventHandler<T> handler, object? sender, T args)
        {
            foreach (EventHandler<T> each in handler.GetInvocationList())
            {
                try
                {
                    each(sender, args);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"Event handler failed: {ex}");
                }
            }
        }

        /// <summary>A source canceled by either token; a missing (stopped) source counts as canceled.</summary>
        public static CancellationTokenSource LinkToken(this CancellationTokenSource? source, CancellationToken cancellationToken) =>
            CancellationTokenSource.CreateLinkedTokenSource(source?.Token ?? new CancellationToken(true), cancellationToken);

        public static long GetIntegerField(this DataRow row, string name) => Convert.ToInt64(row[name]);

        public static Stream GetStreamField(this DataRow row, string name) => new MemoryStream((byte[])row[name]);
    }
}
