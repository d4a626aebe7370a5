/*
 * Writes a crash report into a fresh temporary directory and checks that it holds the message, the
 * exception's type and message, and the trace file's text placed last after a banner line.
 */
using System;
using System.IO;
using Peldenor.Cake.Desktop;
using Xunit;

namespace Peldenor.Tests.Desktop
{
    public class AppCrashReportTests
    {
        [Fact]
        public void ReportHoldsMessageExceptionAndTrace()
        {
            // CreateTempSubdirectory gives each run its own directory; the finally block deletes
            // it recursively even when an assertion fails.
            var dir = Directory.CreateTempSubdirectory().FullName;
            try
            {
                var trace = Path.Combine(dir, "trace.txt");
                var report = Path.Combine(dir, "report.txt");
                File.WriteAllText(trace, "trace line 1\ntrace line 2\n");

                AppCrashReport.WriteReport(report, "it broke", new InvalidOperationException("boom"), trace);

                var text = File.ReadAllText(report);
                Assert.Contains("it broke", text);
                Assert.Contains("System.InvalidOperationException: boom", text);
                Assert.EndsWith("=================== TRACE REPORT ===================" + Environment.NewLine + "trace line 1\ntrace line 2\n", text);
                // No copy of the trace may be left beside the report.
                Assert.False(File.Exists(Path.Combine(dir, "traceCopy.txt")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
