// Stand-in for the BugSplat crash-reporting client (package BugSplatDotNetStandard), which no
// registry here serves. It has only the members OpenMSG's BugSplatErrorReporter calls, and
// instead of uploading, it writes each report as a text file under
// %LOCALAPPDATA%\<application>\CrashReports, where a person can read it.
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace BugSplatDotNetStandard
{
    /// <summary>
    /// What goes with a report besides the exception.
    /// </summary>
    public class ExceptionPostOptions
    {
        public string Description { get; set; } = string.Empty;

        public string Notes { get; set; } = string.Empty;
    }

    /// <summary>
    /// Posts error reports for one application version to one crash database.
    /// </summary>
    public class BugSplat
    {
        private readonly string _database;
        private readonly string _application;
        private readonly string _version;

        public BugSplat(string database, string application, string version)
        {
            _database = database;
            _application = application;
            _version = version;
        }

        /// <summary>
        /// Writes the report and returns the path of the file written.
        /// </summary>
        public async Task<string> Post(Exception exception, ExceptionPostOptions options)
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                _application,
                "CrashReports");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, $"report-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.txt");

            var report = new StringBuilder()
                .AppendLine($"Database: {_database}")
                .AppendLine($"Application: {_application} {_version}")
                .AppendLine($"Time (UTC): {DateTime.UtcNow:o}")
                .AppendLine($"Description: {options.Description}")
                .AppendLine()
                .AppendLine(exception.ToString())
                .AppendLine()
                .AppendLine("Notes:")
                .AppendLine(options.Notes);

            using (var writer = new StreamWriter(path, false, Encoding.UTF8))
            {
                await writer.WriteAsync(report.ToString()).ConfigureAwait(false);
            }

            return path;
        }
    }
}
