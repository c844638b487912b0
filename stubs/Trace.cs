// Stands in for the maker's framework (settings and trace types): only the members the agent calls.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Types.Trace;

namespace ZENMETRA.Common.Types.Settings
{
    public enum NSettingType
    {
        PublicSettings
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class NSettingAttribute : Attribute
    {
        public NSettingAttribute(NSettingType settingType)
        {
            SettingType = settingType;
        }

        public NSettingType SettingType { get; }
        public string Category { get; set; }
        public string Description { get; set; }
        public string DefaultValue { get; set; }
        public string SerializeName { get; set; }
        public string DisplayName { get; set; }
        public int MinValue { get; set; }
    }

    public abstract class NSettingsBase
    {
        public NTraceSettings TraceSettings { get; set; }
    }
}

namespace ZENMETRA.Common.Types.Trace
{
    [Flags]
    public enum NTraceLevel
    {
        Minimal = 1,
        Query = 2
    }

    public class NTraceSettings
    {
        public bool AutoFlush { get; set; }
        public bool EnableEventLog { get; set; }
        public bool EnableConsoleLog { get; set; }
        public bool EnableFileLog { get; set; }
        public string EventLogSourceName { get; set; }
        public NTraceLevel TraceLevel { get; set; }
        /// <summary>Relative to the trace's RootPath.</summary>
        public string FileLogPath { get; set; }
        /// <summary>In megabytes.</summary>
        public int FileMaxSize { get; set; }
        public int FileMaxCount { get; set; }
    }

    /// <summary>One trace message as the trace writes it.</summary>
    public class NTraceMsgPack
    {
        public DateTimeOffset Time { get; set; }
        public string Kind { get; set; }
        public string Message { get; set; }
        public Exception Exception { get; set; }

        public override string ToString()
        {
            return Time.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + Kind + "] " + Message
                + (Exception == null ? string.Empty : " : " + Exception);
        }
    }
}

namespace ZENMETRA.Common.Utils.Diagnostics.Tracing
{
    /// <summary>
    /// Writes each message the TraceLevel lets through (Info needs Minimal, errors always) to the
    /// console, the log file and the event log, as the settings turn them on.
    /// </summary>
    public abstract class NTraceBase<TMsgPack, TTrace> : NSingleton<TTrace>
        where TMsgPack : NTraceMsgPack, new()
        where TTrace : NTraceBase<TMsgPack, TTrace>, new()
    {
        private readonly object sync = new object();
        private NTraceSettings settings;
        private StreamWriter file;

        protected NTraceBase()
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => { lock (sync) CloseFile(); };
        }

        public static string RootPath { get; set; }

        public static NTraceSettings TraceSettings { get; set; }

        /// <summary>Takes the static settings; with reset, an open log file is closed first.</summary>
        public void Configure(bool reset)
        {
            lock (sync)
            {
                if (reset)
                    CloseFile();
                settings = TraceSettings;
            }
        }

        public void Info(string message)
        {
            Write(NTraceLevel.Minimal, "Info", new Lazy<string>(() => message), null);
        }

        public void Info(Lazy<string> message)
        {
            Write(NTraceLevel.Minimal, "Info", message, null);
        }

        public void Error(string message, Exception ex)
        {
            Write(0, "Error", new Lazy<string>(() => message), ex);
        }

        public void Error(Lazy<string> message, Exception ex)
        {
            Write(0, "Error", message, ex);
        }

        private void Write(NTraceLevel level, string kind, Lazy<string> message, Exception ex)
        {
            var current = settings;
            if (current == null || (current.TraceLevel & level) != level)
                return;

            var line = new TMsgPack { Time = DateTimeOffset.Now, Kind = kind, Message = message.Value, Exception = ex }.ToString();
            lock (sync)
            {
                if (current.EnableConsoleLog)
                    Console.WriteLine(line);
                if (current.EnableFileLog)
                    WriteFile(current, line);
            }
            if (current.EnableEventLog)
            {
                try
                {
                    EventLog.WriteEntry(current.EventLogSourceName, line, ex == null ? EventLogEntryType.Information : EventLogEntryType.Error);
                }
                catch (Exception)
                {
                    // No event log here, or no source name: the other outputs still have the line.
                }
            }
        }

        private void WriteFile(NTraceSettings current, string line)
        {
            var path = Path.Combine(RootPath ?? AppDomain.CurrentDomain.BaseDirectory, current.FileLogPath);
            if (file == null)
                file = OpenFile(path, current);
            if (file.BaseStream.Length >= current.FileMaxSize * 1024L * 1024L)
            {
                CloseFile();
                RollOver(path, current.FileMaxCount);
                file = OpenFile(path, current);
            }
            file.WriteLine(line);
        }

        private static StreamWriter OpenFile(string path, NTraceSettings current)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return new StreamWriter(path, true, Encoding.UTF8) { AutoFlush = current.AutoFlush };
        }

        /// <summary>log.txt becomes log.txt.1, log.txt.1 becomes log.txt.2 …, keeping maxCount files in all.</summary>
        private static void RollOver(string path, int maxCount)
        {
            for (var i = Math.Max(maxCount - 1, 0); i >= 1; i--)
            {
                var source = i == 1 ? path : path + "." + (i - 1);
                var target = path + "." + i;
                if (File.Exists(target))
                    File.Delete(target);
                if (File.Exists(source))
                    File.Move(source, target);
            }
            if (File.Exists(path))
                File.Delete(path);
        }

        private void CloseFile()
        {
            file?.Dispose();
            file = null;
        }
    }

    public class NTrace : NTraceBase<NTraceMsgPack, NTrace>
    {
    }
}
