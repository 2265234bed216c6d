using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace PrilaRen
{
    public class Logger : IDisposable
    {
        private readonly string _logFilePath;
        private FileStream _fileStream; // Hold the FileStream
        private StreamWriter _writer;
        public Logger(string logFilePath)
        {
            _logFilePath = logFilePath;

            // Open the log file with FileShare.ReadWrite so that other processes/tools can read it while we write
            _fileStream = new FileStream(_logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            // AutoFlush writes each line straight to disk, so the log is still complete if the
            // process ends without Dispose.
            _writer = new StreamWriter(_fileStream, Encoding.UTF8) { AutoFlush = true };

            _writer.WriteLine($"=== DORVETRO Installer Started: {DateTime.Now:MM/dd/yyyy HH:mm:ss} Calling process: '{Assembly.GetExecutingAssembly().Location}' ===");
        }

        public void WriteLine(string message)
        {
            // Prepend timestamp with milliseconds
            string timestamp = DateTime.Now.ToString("[HH:mm:ss:fff]");
            _writer.WriteLine(timestamp + " " + message);}

        // Write exact raw line without timestamp (used for replaying captured stdout/stderr)
        public void WriteLineRaw(string message)
        {
            // A null message becomes an empty line rather than throwing.
            _writer.WriteLine(message ?? ""); 
        }

        public void Dispose()
        {
            // The writer is disposed before the stream so its buffered text is flushed while the
            // stream is still open.
            _writer?.Dispose();
            _fileStream?.Dispose();
        }
    }
}
