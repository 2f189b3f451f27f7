/*
 * Appends timestamped entries to one text file per logger, named in yy-MM-dd form after the day
 * the logger was created. Each Log overload builds a header line through FirstLine, which adds
 * key=value pairs via AppendKeyValues, may follow it with the exception message and stack-trace
 * lines, and passes everything to AppendLines. Writes run on the thread pool under a per-instance
 * lock, and the returned task reports whether the write succeeded.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace NorraNix.Shared
{
    public interface IFileLogger
    {
        string FilePath { get; set; }
        Task<bool> Log(string line, params object[] keyValues);
        Task<bool> Log(string line, Exception ex, params object[] keyValues);
        Task<bool> Log(Exception ex, params object[] keyValues);
    }
    public class FileLogger : IFileLogger
    {
        private DateTime LaunchDateTime;
        public string FilePath { get; set; }
        private string LogFolder { get; set; }
        public FileLogger(string logFolder)
        {
            LaunchDateTime = DateTime.Now;
            LogFolder = logFolder;
            // FilePath is fixed here, so an instance still running after midnight keeps writing to
            // the file of its launch day.
            FilePath = System.IO.Path.Combine(logFolder, $"{LaunchDateTime.ToString("yy-MM-dd")}.txt");
        }

        /// <summary>
        /// Evaluated on every call, so each entry carries the time it was logged, not the launch
        /// time.
        /// </summary>
        private string Prefix => $"[{DateTime.Now.ToString("HH:mm:ss")}]";
        private object lockObj = new object();

        public Task<bool> Log(string line, params object[] keyValues)
        {
            string firstLine = FirstLine(line, false, keyValues);
            if (!string.IsNullOrEmpty(firstLine))
            {
                return AppendLines(firstLine);
            }
            return Task.FromResult(false);
        }

        public Task<bool> Log(Exception ex, params object[] keyValues)
        {
            // A null exception writes nothing; the stack trace is split on Environment.NewLine so
            // that each frame becomes its own line in the file.
            if (ex == null) return Task.FromResult(false);
            var lines = new System.Collections.Generic.List<string> { FirstLine(ex.Message, true, keyValues) };
            if (!string.IsNullOrEmpty(ex.StackTrace))
            {
                lines.AddRange(ex.StackTrace.Split(new[] { Environment.NewLine }, StringSplitOptions.None));
            }
            return AppendLines(lines.ToArray());
        }

        public Task<bool> Log(string line, Exception ex, params object[] keyValues)
        {
            // The EXCEPTION label appears only when key-values are given, because FirstLine leaves
            // the level label out of plain lines; the exception message then follows on its own
            // line.
            string firstLine = FirstLine(line, ex != null, keyValues);
            if (!string.IsNullOrEmpty(firstLine))
            {
                var lines = new System.Collections.Generic.List<string> { firstLine };
                if (ex != null)
                {
                    lines.Add(ex.Message);
                    if (!string.IsNullOrEmpty(ex.StackTrace))
                    {
                        lines.AddRange(ex.StackTrace.Split(new[] { Environment.NewLine }, StringSplitOptions.None));
                    }
                }
                return AppendLines(lines.ToArray());
            }
            return Task.FromResult(false);
        }

        /// <summary>
        /// With key-values the header reads "[12:00:05] DEBUG - saved | id=5 name=null"; without
        /// them it is just "[12:00:05] - saved". Any exception while formatting yields null, which
        /// the string overloads treat as nothing to write.
        /// </summary>
        private string FirstLine(string line, bool isException, params object[] keyValues)
        {
            try
            {
                if (keyValues != null && keyValues.Any())
                {
                    var parts = new System.Collections.Generic.List<string>
                    {
                        $"{Prefix} {(isException ? "EXCEPTION" : "DEBUG")} - {line}",
                        "|"
                    };
                    AppendKeyValues(parts, keyValues.Select(keyValue => keyValue?.ToString()).ToArray());
                    return string.Join(" ", parts);
                }
                return $"{Prefix} - {line}";
            }
            catch
            {
            }
            return null;
        }

        private void AppendKeyValues(System.Collections.Generic.List<string> parts, string[] keyValues)
        {

            // Values are read in pairs, and a trailing unpaired key is dropped, so ("id", 5, "x")
            // gives only "id=5"; null keys or values print as "null".
            for (int index = 0; index < keyValues.Length; index += 2)
            {
                if (index + 1 < keyValues.Length)
                {
                    var keyStr = keyValues[index] == null ? "null" : keyValues[index].ToString();
                    var valStr = keyValues[index+1] == null ? "null" : keyValues[index+1].ToString();
                    parts.Add($"{keyStr}={valStr}");
                }
            }
        }

        private Task<bool> AppendLines(params string[] lines)
        {
            if (lines == null || !lines.Any())
            {
                return Task.FromResult(false);
            }
            var linesToWrite = lines.ToList();
            // The empty trailing line leaves a blank line between entries in the file.
            linesToWrite.Add("");
            return Task.Run(() =>
            {
                // The lock stops concurrent Log calls on this instance from interleaving their
                // lines or colliding on the file; the folder is recreated if it is missing, and
                // any IO error becomes false.
                lock(lockObj)
                {
                    try
                    {
                        if(!Directory.Exists(LogFolder))
                        {
                            Directory.CreateDirectory(LogFolder);
                        }
                        File.AppendAllLines(FilePath, linesToWrite);
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
            });
        }
    }
}
