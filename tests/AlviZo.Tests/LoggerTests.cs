/*
 * Tests Torvitor's Logger: level filtering, flushing and closing of the main logger writing to an
 * in-memory stream, a dispose that does not wait behind a slow stream, SafeEnumerator's disposal,
 * and FileLogStream's rotation. Each logger test replaces the main logger and restores the default
 * at the end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torvitor;
using Xunit;

namespace AlviZo.Tests
{
    public class LoggerTests
    {
        /// <summary>
        /// Collects each line it receives so the test can read them in order.
        /// </summary>
        class ListStream : Logger.ILogStream
        {
            public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
            public string ConsumeInitStr() => "init";
            public Task AppendLine(string contents, CancellationToken ct)
            {
                Lines.Enqueue(contents);
                return Task.CompletedTask;
            }
        }

        [Fact]
        public void MainLogger_WritesEntriesAtOrAboveItsLevel_AndFlushesOnDispose()
        {
            var stream = new ListStream();
            Logger.InitMainLoggerFrom(stream);
            var logger = Logger.MainLogger;
            // At Warn, Trace and Info are dropped, and Warn, Error, Fatal and LogEx are written.
            logger.CurrentLogLevel = LogLevel.Warn;

            logger.Trace("trace line");
            logger.Info("info line");
            logger.Warn("warn line");
            logger.Error("error line");
            logger.Fatal("fatal line");
            logger.LogEx(new InvalidOperationException("boom"));
            // Dispose with 1000 lets the queued entries reach the stream before they are read. The
            // Error after it is not written.
            logger.Dispose(1000);
            logger.Error("after dispose");

            var lines = stream.Lines.ToList();
            // The stream's init string comes first with a newline, then the entries in call order:
            // warn, error, fatal, then the exception as Error.
            Assert.Equal("init" + Environment.NewLine, lines[0]);
            Assert.Equal(4, lines.Count - 1);
            Assert.Contains("[Warn]", lines[1]);
            Assert.Contains("warn line", lines[1]);
            Assert.Contains("[Fatal]", lines[3]);
            Assert.Contains("[Error]", lines[4]);
            Assert.Contains("boom", lines[4]);
            Assert.DoesNotContain(lines, l => l.Contains("info line") || l.Contains("trace line") || l.Contains("after dispose"));

            // The default main logger replaces this one, so later tests do not write to this
            // stream.
            Logger.InitDefaultMainLogger();
            Assert.NotSame(logger, Logger.MainLogger);
        }

        class SlowStream : Logger.ILogStream
        {
            public string ConsumeInitStr() => "init";
            /// <summary>
            /// Each line takes 50 ms, so 20 queued lines need about a second.
            /// </summary>
            public Task AppendLine(string contents, CancellationToken ct) => Task.Delay(50, ct);
        }

        [Fact]
        public void Dispose_WithNoFlushTime_ReturnsWhileLinesAreStillQueued()
        {
            Logger.InitMainLoggerFrom(new SlowStream());
            var logger = Logger.MainLogger;
            for (int i = 0; i < 20; i++)
                logger.Error("queued line");

            // Dispose(0) must return within 5 s. Task.Run keeps a hang from blocking the test run.
            Assert.True(Task.Run(() => logger.Dispose(0)).Wait(5000));
            Logger.InitDefaultMainLogger();
        }

        [Fact]
        public void SafeEnumerator_DisposesTheEnumeratorItWraps()
        {
            bool cleanedUp = false;
            // The finally block runs only if the enumerator is disposed after the first item, so
            // cleanedUp shows the wrapper passed Dispose on.
            IEnumerator<int> Numbers()
            {
                try { yield return 1; yield return 2; }
                finally { cleanedUp = true; }
            }

            using (var enumerator = new SafeEnumerator<int>(Numbers(), new object()))
                Assert.True(enumerator.MoveNext());
            Assert.True(cleanedUp);
        }

        [Fact]
        public async Task FileLogStream_RotatesPast8MB_OverThreeFiles()
        {
            string dir = Path.Combine(Path.GetTempPath(), "torvitor-" + Guid.NewGuid());
            try
            {
                var stream = new Logger.FileLogStream(dir);
                // The init string is handed out once, then empty.
                Assert.StartsWith("Create logger for", stream.ConsumeInitStr());
                Assert.Equal(string.Empty, stream.ConsumeInitStr());

                // Each line is just over 8 MiB, so every append passes the limit.
                string big = new string('x', 8 * 1024 * 1024 + 1);
                for (int i = 0; i < 4; i++)
                    await stream.AppendLine($"{i}{big}", CancellationToken.None);
                await stream.AppendLine("last", CancellationToken.None);

                var files = Directory.GetFiles(dir).OrderBy(f => f).ToArray();
                // Five appends leave three files. Sorted by name, the newest holds "last", then
                // the lines starting 3 and 2. The lines starting 0 and 1 are gone.
                Assert.Equal(3, files.Length);
                Assert.Equal("last", File.ReadAllText(files[0]));
                Assert.StartsWith("3", File.ReadAllText(files[1]));
                Assert.StartsWith("2", File.ReadAllText(files[2]));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
