/*
 * Logs text entries in the background: Log formats each entry and adds it to a thread-safe queue,
 * and one task started by the constructor takes entries in order and passes them to an ILogStream.
 * The default stream appends UTF-8 text to numbered .log files and rotates them by size. The
 * static MainLogger is replaced through the Init methods, which dispose the previous instance
 * first. Dispose blocks new entries, waits a bounded time for the queue to drain, then cancels and
 * waits for the task.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Torvitor {
    /// <summary>
    /// どんどんログがたまるので1つの関数を実行し終わったらLoggerをflushしてください
    /// </summary>
    public class Logger {
        public interface ILogStream {
            string ConsumeInitStr();

            Task AppendLine(string contents, CancellationToken ct);
        }

        /// <summary>
        /// Writes to &lt;process name&gt;1.log in the given directory. Once that file passes 8 MB
        /// it is renamed, and at most two older files, numbered 2 and 3, are kept.
        /// </summary>
        public class FileLogStream: ILogStream {
            private readonly string _logDirectory;
            private readonly string _logFileBaseName;
            private string _logFilePath;
            private string _initStr;

            // 8MB = 8 MB × 1024 KB/MB × 1024 バイト/KB = 8388608
            private static readonly uint MAX_FILE_SIZE = 8 * 1024 * 1024;

            public FileLogStream(string logDirectory){
                _logDirectory = logDirectory;
                try{
                    // If reading the process name throws, a fixed base name is used and the
                    // exception text is carried into the first log line.
                    _logFileBaseName = Process.GetCurrentProcess().ProcessName;
                    _initStr = $"Create logger for {_logFileBaseName}";
                }
                catch (Exception e){
                    _logFileBaseName = "MyApp";
                    _initStr = $"Create logger for {_logFileBaseName} (Exc. = {e})";
                }
                _logFilePath = GetLogFilePath(1);
            }

            public string ConsumeInitStr(){
                string temp = _initStr;
                _initStr = string.Empty;
                return temp;
            }

            /// <summary>
            /// Rotation is checked before the write, so the size limit applies to the file as it
            /// was before this entry, and the file can pass 8 MB by one entry.
            /// </summary>
            public async Task AppendLine(string contents, CancellationToken ct){
                RotateLogIfNeeded();
                byte[] encodedText = System.Text.Encoding.UTF8.GetBytes(contents);
                // Opening and closing the file per entry means each entry is flushed when the
                // using block ends. FileShare.Read lets other processes read the log meanwhile.
                using (var streamWriter = new FileStream(_logFilePath, FileMode.Append, FileAccess.Write, FileShare.Read, bufferSize: 4096, useAsync: true)){
                    await streamWriter.WriteAsync(encodedText, 0, encodedText.Length, ct).ConfigureAwait(continueOnCapturedContext: false);
                }
            }

            /// <summary>
            /// ログファイルのパスを取得
            /// </summary>
            private string GetLogFilePath(int index) => Path.Combine(_logDirectory, $"{_logFileBaseName}{index}.log");

            /// <summary>
            /// ログファイルのサイズをチェックし、必要に応じてローテーションを行う
            /// </summary>
            private void RotateLogIfNeeded(){
                // Example: if name1.log is 9 MB, name3.log is deleted, name2.log becomes name3.log
                // and name1.log becomes name2.log, so the next append starts an empty name1.log.
                // The delete comes first because File.Move throws when the destination exists.
                // When name1.log is absent, the directory is created if needed.
                string currentLogFile = GetLogFilePath(1);

                // ファイルが存在しない場合は終了
                if (File.Exists(currentLogFile)){
                    var fileInfo = new FileInfo(currentLogFile);
                    // サイズが8MBを超えていたら、ローテーション
                    if (fileInfo.Length > MAX_FILE_SIZE){
                        // Log3が存在している場合は削除
                        string logfile3Path = GetLogFilePath(3);
                        if (File.Exists(logfile3Path)) 
                            File.Delete(logfile3Path);

                        // Log2が存在している場合はLog3にリネーム
                        string logfile2Path = GetLogFilePath(2);
                        if (File.Exists(logfile2Path))
                            File.Move(logfile2Path, logfile3Path);

                        File.Move(currentLogFile, logfile2Path);
                    }
                }else{
                    // directory check
                    if (!Directory.Exists(_logDirectory))
                        Directory.CreateDirectory(_logDirectory);
                }
            }

        }

        private ILogStream _stream;

        public LogLevel CurrentLogLevel { get; set; } = LogLevel.Info;

        // スレッドセーフなログキュー
        private readonly BlockingCollection<string> _logQueue = new BlockingCollection<string>();

        // ログ出力タスクのキャンセレーショントークン
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        // ログ出力タスク
        private Task _loggingTask;

        public static string DefaultLocation => Path.Combine(Path.GetTempPath(), "Logs");

        /// <summary>
        /// Created at type initialization, so the first use of Logger starts a background task that
        /// writes to DefaultLocation.
        /// </summary>
        public static Logger MainLogger { get; private set; } = new Logger(DefaultLocation);

        public static void InitDefaultMainLogger() {
            CloseMainLogger();
            MainLogger = new Logger(DefaultLocation);
        }

        /// <summary>
        /// Routes MainLogger output to another stream. The old logger is disposed first, which
        /// flushes for up to its default 1000 ms.
        /// </summary>
        public static void InitMainLoggerFrom(ILogStream stream) {
            CloseMainLogger();
            MainLogger = new Logger(stream);
        }

        /// <summary>
        /// Exceptions from disposing are swallowed, so replacement goes ahead. MainLogger stays
        /// null until the caller assigns the new instance.
        /// </summary>
        private static void CloseMainLogger() {
            try {
                if (MainLogger != null)
                    MainLogger.Dispose();
                MainLogger = null;
            }
            catch (Exception) {

            }
        }

        // インスタンス化を禁止
        private Logger(string logDirectory) : this(new FileLogStream(logDirectory)){}

        private Logger(ILogStream stream){
            this._stream = stream;
            // Queued before the task starts, so the stream's startup message is the first entry
            // written.
            _logQueue.Add(_stream.ConsumeInitStr());
            _loggingTask = Task.Run(ProcessLogQueueAsync, _cts.Token);
        }

        /// <summary>
        /// ログを取得します
        /// </summary>
        public void Log(LogLevel level,
                               string message,
                               [CallerMemberName] string callerName = "",
                               [CallerFilePath] string filePath = "",
                               [CallerLineNumber] int lineNumber = 0) {
            if (_disposed || _logQueue.IsAddingCompleted) return;
            if (level < CurrentLogLevel) return;
            string logEntry = FormatLogEntry(level, message, callerName, filePath, lineNumber);
            // A Dispose on another thread may complete or dispose the queue after the check above.
            try { _logQueue.Add(logEntry); } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// ログキューからログを取得して、ファイルに保存する非同期タスク
        /// </summary>
        private async Task ProcessLogQueueAsync(){
            // The loop ends when cancellation is requested or the queue is completed and empty.
            while (!_cts.Token.IsCancellationRequested && !_logQueue.IsCompleted){
                try{
                    // A timeout of -1 blocks until one of three things happens: an entry arrives;
                    // the queue is completed and empty, which returns false; or cancellation
                    // throws OperationCanceledException, which the catch below absorbs.
                    if (_logQueue.TryTake(out string logEntry, -1, _cts.Token))
                        await _stream.AppendLine(logEntry + Environment.NewLine, _cts.Token);
                }
                catch (Exception) {
                    if (_cts?.Token.IsCancellationRequested == false)
                        await Task.Delay(1000); // 1秒待ってから再試行
                }
            }
        }

        // リソースの解放
        private bool _disposed = false;

        /// <summary>
        /// max_flush_ms bounds how long Dispose waits for queued entries to be taken. A value of 0
        /// or less skips the wait.
        /// </summary>
        public void Dispose(int max_flush_ms = 1000) {
            if (_disposed) return;

            // Logged before the flag is set, because Log would discard it afterwards.
            Info("Dispose Logger");
            _disposed = true;

            //　これ以上ログを追加できないようにする
            _logQueue.CompleteAdding();

            // まだログがたまっていたとき
            if (_logQueue.Any() && max_flush_ms > 0) {
                var sw = Stopwatch.StartNew();
                while(_logQueue.Any() && (sw.ElapsedMilliseconds < max_flush_ms)){
                    // 終わるまでスリープ
                    System.Threading.Thread.Sleep(1);
                }
            }
            // Cancelling wakes TryTake if it is blocked and ends the loop, so the Wait below can
            // return.
            _cts.Cancel();

            try{
                // ログ出力タスクの完了を待つ
                _loggingTask?.Wait();
            }
            catch (AggregateException) {
                // タスクのキャンセルによる例外を無視
            }
            finally{
                _cts.Cancel();
                // Wait returns or throws only once the task has completed, so the task no longer
                // uses the token source or the queue when they are disposed here.
                _cts.Dispose();
                _loggingTask?.Dispose();
                _logQueue.Dispose();
            }
        }

        // ログエントリのフォーマットを作成
        private string FormatLogEntry(LogLevel level,
                                      string message,
                                      string callerName,
                                      string filePath,
                                      int lineNumber) {
            string timeStamp = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff");
            string fileName = Path.GetFileName(filePath);
            return $"[{timeStamp}] [{level}] {callerName} (at {fileName}:{lineNumber}) - {message}";
        }

        public void Trace(string message,
                          [CallerMemberName] string callerName = "",
                          [CallerFilePath] string filePath = "",
                          [CallerLineNumber] int lineNumber = 0)
            => Log(LogLevel.Trace, message, callerName, filePath, lineNumber);

        /// <summary>
        /// The compiler removes calls to Debug unless DEBUG is defined where they are made, so in
        /// other builds their arguments are never evaluated.
        /// </summary>
        [Conditional("DEBUG")]
        public void Debug(string message,
                        [CallerMemberName] string callerName = "",
                        [CallerFilePath] string filePath = "",
                        [CallerLineNumber] int lineNumber = 0)
            => Log(LogLevel.Debug, message, callerName, filePath, lineNumber);

        public void Info(string message,
                       [CallerMemberName] string callerName = "",
                       [CallerFilePath] string filePath = "",
                       [CallerLineNumber] int lineNumber = 0)
           => Log(LogLevel.Info, message, callerName, filePath, lineNumber);

        public void Warn(string message,
                        [CallerMemberName] string callerName = "",
                        [CallerFilePath] string filePath = "",
                        [CallerLineNumber] int lineNumber = 0)
            => Log(LogLevel.Warn, message, callerName, filePath, lineNumber);

        public void Error(string message,
                        [CallerMemberName] string callerName = "",
                        [CallerFilePath] string filePath = "",
                        [CallerLineNumber] int lineNumber = 0)
            => Log(LogLevel.Error, message, callerName, filePath, lineNumber);

        public void Fatal(string message,
                        [CallerMemberName] string callerName = "",
                        [CallerFilePath] string filePath = "",
                        [CallerLineNumber] int lineNumber = 0)
            => Log(LogLevel.Fatal, message, callerName, filePath, lineNumber);

        public void LogEx(Exception ex,
                        [CallerMemberName] string callerName = "",
                        [CallerFilePath] string filePath = "",
                        [CallerLineNumber] int lineNumber = 0)
            => Log(LogLevel.Error, ex.ToString(), callerName, filePath, lineNumber);
    }


    /// <summary>
    /// Counts down before releasing waiters. With the default counter of 1 the first Set signals
    /// the event; after SetCounter(3) it takes three Set calls.
    /// </summary>
    public class ManualResetEventWrapper {
        System.Threading.ManualResetEvent mre;
        int counter = 1;

        public ManualResetEventWrapper(bool initialState){
            this.mre = new System.Threading.ManualResetEvent(initialState);
        }
        public void SetCounter(int counter) {
            this.counter = counter;
        }
        /// <summary>
        /// Once the counter is zero or below, this returns true without consulting the event, even
        /// after Reset.
        /// </summary>
        public bool WaitOne(){
            if (counter <= 0)
                return true;
            return mre.WaitOne();
        }
        public bool WaitOne(int ms){
            if (counter <= 0)
                return true;
            return mre.WaitOne(ms);
        }
        public bool Set() {
            // Only the call that brings the counter exactly to zero sets the event and can return
            // true. With a counter of 2, the first Set returns false, the second returns true, and
            // a third takes the counter to -1 and returns false.
            return (System.Threading.Interlocked.Decrement(ref this.counter) == 0 && mre.Set());
        }
        public bool Reset() {
            return mre.Reset();
        }

    }
}
