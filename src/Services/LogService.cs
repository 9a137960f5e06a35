/*
 * Appends timestamped UTC lines to daily segments named phone-yyyyMMdd-NNNNN.log, starting a new
 * segment when a line would push the current one past 10 MiB. Once per day per directory, it
 * deletes logs dated 14 or more days back. An I/O or access error on the primary directory
 * switches writing to the fallback directory. The lock is static, so every instance serializes its
 * writes and exports together. ExportSupportBundle zips the current segments into one archive.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace EvroDor.Services
{
    public sealed class LogService
    {
        private const long MaxBytes = 10 * 1024 * 1024;
        private static readonly object Gate = new();
        /// <summary>
        /// Only names matching this pattern count as segments for rollover, pruning by date and
        /// export.
        /// </summary>
        private static readonly Regex Segment = new(@"^phone-(\d{8})-(\d{5})\.log$", RegexOptions.CultureInvariant);
        private readonly string _fallback;
        private readonly Func<DateTime> _utcNow;
        private string _directory;
        private DateOnly? _lastCleanup;
        /// <summary>
        /// Holds the UTC ticks until which Debug lines are written; 0 means off. It is accessed
        /// with Interlocked because DiagnosticEnabled reads it outside the lock.
        /// </summary>
        private long _diagnosticUntil;

        public LogService() : this(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EvroDor", "logs"),
            Path.Combine(Path.GetTempPath(), "EvroDor", "logs"),
            () => DateTime.UtcNow)
        {
        }

        internal LogService(string directory)
            : this(directory, directory, () => DateTime.UtcNow)
        {
        }

        internal LogService(string primary, string fallback, Func<DateTime> utcNow)
        {
            _directory = primary;
            _fallback = fallback;
            _utcNow = utcNow;
        }

        internal DateTime UtcNow => _utcNow();
        internal bool DiagnosticEnabled => UtcNow.Ticks < Interlocked.Read(ref _diagnosticUntil);

        internal void SetDiagnosticDeadline(DateTimeOffset? until) =>
            Interlocked.Exchange(ref _diagnosticUntil, until?.UtcTicks ?? 0);

        internal void Log(string message) => Write("INFO", message);
        /// <summary>
        /// Only the exception type name is logged, not its message or stack trace.
        /// </summary>
        internal void Error(string operation, Exception error) => Write("ERROR", operation + ": " + error.GetType().Name);
        internal void Warn(string operation, Exception error) => Write("WARN", operation + ": " + error.GetType().Name);
        internal void Warn(string message) => Write("WARN", message);
        internal void Debug(string message) { if (DiagnosticEnabled) Write("DEBUG", message); }

        private void Write(string level, string message)
        {
            lock (Gate)
            {
                var now = _utcNow();
                var bytes = Encoding.UTF8.GetBytes(
                    $"{now:yyyy-MM-dd HH:mm:ss.fff}Z [{level}] {message}{Environment.NewLine}");
                try { Append(now, bytes); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The switch to the fallback directory lasts for the life of the instance.
                    // Resetting _lastCleanup makes the fallback directory get pruned on this
                    // retry. If the retry also fails, the line is dropped.
                    _directory = _fallback;
                    _lastCleanup = null;
                    try { Append(now, bytes); }
                    catch (Exception ex2) when (ex2 is IOException or UnauthorizedAccessException) { }
                }
            }
        }

        private void Append(DateTime now, byte[] bytes)
        {
            Directory.CreateDirectory(_directory);
            var day = DateOnly.FromDateTime(now);
            if (_lastCleanup != day) { Prune(day); _lastCleanup = day; }
            string prefix = "phone-" + now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "-";
            // Taking Max over names works because the sequence is zero-padded, so 00009 sorts
            // before 00010.
            var current = Directory.EnumerateFiles(_directory, prefix + "*.log")
                .Select(Path.GetFileName).Where(n => n != null && Segment.IsMatch(n)).Max();
            int sequence = current == null ? 0 : int.Parse(Segment.Match(current).Groups[2].Value, CultureInfo.InvariantCulture);
            // Rolls over when the new line would pass the cap. For example, a 10,485,700-byte
            // segment plus a 100-byte line exceeds 10,485,760, so the line goes to the next
            // sequence.
            if (current != null && new FileInfo(Path.Combine(_directory, current)).Length + bytes.Length > MaxBytes) sequence++;
            using var fs = new FileStream(Path.Combine(_directory, $"{prefix}{sequence:D5}.log"),
                FileMode.Append, FileAccess.Write, FileShare.Read);
            fs.Write(bytes);
        }

        private void Prune(DateOnly today)
        {
            foreach (var file in Directory.EnumerateFiles(_directory, "*.log"))
            {
                var name = Path.GetFileName(file);
                var m = Segment.Match(name);
                // Also reads the date from helix_yyyyMMdd.log names. Files matching neither
                // pattern give no date and are kept.
                var date = m.Success ? m.Groups[1].Value : Regex.Match(name, @"^helix_(\d{8})\.log$").Groups[1].Value;
                // Deletes files dated 14 or more days before today; a file from 13 days before is
                // kept.
                if (DateOnly.TryParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var day) && day <= today.AddDays(-14)) File.Delete(file);
            }
        }

        public void ExportSupportBundle(string destination)
        {
            // The archive is built under a unique temporary name, then replaces or becomes
            // destination, so a partial archive is not left at destination.
            string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(_directory);
                    Prune(DateOnly.FromDateTime(_utcNow()));
                    using (var archive = ZipFile.Open(temporary, ZipArchiveMode.Create))
                    {
                        foreach (var file in Directory.EnumerateFiles(_directory, "phone-*.log").OrderBy(f => f))
                        {
                            var name = Path.GetFileName(file);
                            // Skips names outside the segment pattern and reparse points such as
                            // symbolic links.
                            if (Segment.IsMatch(name) && !File.GetAttributes(file).HasFlag(FileAttributes.ReparsePoint))
                                archive.CreateEntryFromFile(file, name);
                        }
                    }
                }
                if (File.Exists(destination)) File.Replace(temporary, destination, null);
                else File.Move(temporary, destination);
            }
            finally { File.Delete(temporary); }
        }
    }
}
