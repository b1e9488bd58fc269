/*
 * Checks the log writer through the file that the LogFilePathSeven setting names: entries wait for
 * Flush, only those at the static trace level or more severe are written, and the file stays under
 * a size cap by losing its oldest content. The trace level is shared by every Logging, so each
 * test sets it and restores Off in finally; a fresh marker or numbered entries pick this run's
 * lines out of the shared file.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using TalvoTra.Core;
using Xunit;

namespace TalvoTra.Tests
{
    public class LoggingTests
    {
        private static readonly string LogFile = Path.GetFullPath(ConfigurationManager.AppSettings["LogFilePathSeven"]);

        private static string ReadLog()
        {
            // A missing file reads as empty, so checks made before the first flush work without a
            // log.
            return File.Exists(LogFile) ? File.ReadAllText(LogFile) : string.Empty;
        }

        [Fact]
        public void WritesEntriesOfTheTraceLevelToTheLogFileWhenFlushed()
        {
            var log = new Logging();
            var marker = Guid.NewGuid().ToString();
            Logging.SetTraceLevel(TraceLevel.Warning);
            try
            {
                log.Warning("Test", "kept {0}", marker);
                log.Error("Test", "error " + marker);
                log.Info("Test", "dropped " + marker);
                log.Debug("Test", "dropped " + marker);
                Assert.DoesNotContain(marker, ReadLog());

                log.Flush();
            }
            finally
            {
                Logging.SetTraceLevel(TraceLevel.Off);
            }

            var text = ReadLog();
            // A line ends with the level padded to five characters, the category and the formatted
            // message, hence two spaces after WARN.
            Assert.Contains("WARN  Test kept " + marker, text);
            Assert.Contains("ERROR Test error " + marker, text);
            Assert.DoesNotContain("dropped " + marker, text);
        }

        [Fact]
        public void KeepsTheLogFileUnderItsSizeCapByDroppingTheOldestContent()
        {
            var log = new Logging();
            Logging.SetTraceLevel(TraceLevel.Info);
            try
            {
                for (int i = 0; i < 150; i++)
                {
                    log.Info("Cap", "entry {0:000}", i);
                    if (i % 10 == 9)
                    {
                        log.Flush();
                    }
                }

                var text = ReadLog();
                // Fifteen flushes of ten entries leave between 3000 and 4000 bytes, with entry 149
                // last and entry 000 already cut.
                Assert.InRange(new FileInfo(LogFile).Length, 3000, 4000);
                Assert.EndsWith("INFO  Cap entry 149\r\n", text);
                Assert.DoesNotContain("entry 000", text);

                // One flush that alone passes the cap keeps none of the old content.
                for (int i = 0; i < 100; i++)
                {
                    log.Info("Cap", "batch {0:000}", i);
                }
                log.Flush();
                text = ReadLog();
                Assert.DoesNotContain("entry 149", text);
                Assert.Contains("batch 000", text);
                Assert.EndsWith("INFO  Cap batch 099\r\n", text);
            }
            finally
            {
                Logging.SetTraceLevel(TraceLevel.Off);
            }
        }
    }
}
