/*
 * Sets up file-based diagnostics. StartTracing picks the log and web response folders from
 * settings, attaches a text file listener to System.Diagnostics.Trace and records the host
 * version, while per-request tracers dump each HTTP request into its own timestamped file.
 * StartTracing must run before request tracing produces files, because GetWriteTraceFile builds
 * names in the web response folder that StartTracing assigns; before that, every request tracer
 * has no file and only forwards writes. Messages traced during setup are held in memory and
 * replayed once the log listener exists.
 */
namespace SelveNor
{
    using System;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using Fta;

    internal class DefaultTracingModule : ITracingModule {
        /// <summary>
        /// Returns a tracer writing to a new response file whose first line is the request URI, or
        /// one without a file when no folder is set. If writing that first line fails, the tracer
        /// is disposed so the file handle is released before the exception propagates.
        /// </summary>
        public ITracer GetRequestTracer(HttpWebRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            var fileName = this.GetWriteTraceFile(null, "request");
            if (!string.IsNullOrEmpty(fileName))
            {
                var tracer = new RequestTracer(fileName, request);
                try
                {
                    tracer.WriteLine(request.RequestUri.ToString());

                    return tracer;
                }
                catch
                {
                    tracer.Dispose();
                    throw;
                }
            }
            else
            {
                return new RequestTracer(null, request);
            }
        }

        /// <summary>
        /// Names the file after the local time down to the millisecond, joining prefix and suffix
        /// with underscores only when they are non-empty. With a null prefix and the suffix
        /// "request", the name is year_month_day_hour_minute_second_millisecond_request.htm, with
        /// the millisecond padded to four digits. The folder is created if needed, and null is
        /// returned when no web response folder is set.
        /// </summary>
        public string GetWriteTraceFile(string filePrefix, string fileSuffix)
        {
            var dir = this.WebResponseFolder;
            if (!string.IsNullOrEmpty(dir))
            {
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                var dt = DateTime.Now;
                var filePrefixCheck = filePrefix ?? "";
                if (filePrefixCheck.Length > 0)
                {
                    filePrefixCheck = filePrefixCheck + '_';
                }

                var fileSuffixCheck = fileSuffix ?? "";
                if (fileSuffixCheck.Length > 0)
                {
                    fileSuffixCheck = "_" + fileSuffixCheck;
                }

                return Path.Combine(
                        dir,
                        string.Format(
                            CultureInfo.InvariantCulture,
                            filePrefixCheck + "{0:00}_{1:00}_{2:00}_{3:00}_{4:00}_{5:00}_{6:0000}{7}.htm",
                            dt.Year,
                            dt.Month,
                            dt.Day,
                            dt.Hour,
                            dt.Minute,
                            dt.Second,
                            dt.Millisecond,
                            fileSuffixCheck));
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Folder for per-request dumps; it stays null until StartTracing assigns it from the
        /// WriteWebResponse setting or a default.
        /// </summary>
        public string WebResponseFolder { get; private set; }

        /// <summary>
        /// Folder that StartTracing chose for logs; the log file itself may live elsewhere when
        /// this is a network path.
        /// </summary>
        public string CoreTraceFolder { get; private set; }

        /// <summary>
        /// Errors anywhere in setup are reported through the UI helper rather than thrown, and the
        /// version line is written in either case. When traceHost is given, the log file is named
        /// after its assembly and that assembly supplies the version; otherwise the entry assembly
        /// is used.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands")]
        public void StartTracing(object traceHost)
        {
            // we have to keep eastrace messages buffered, because this call has to produce result in any case
            using (var catchTrace = new CatchListener())
            {
                try
                {
                    // Registered first, so anything traced during setup, including failures
                    // reading settings or creating folders, is captured even if the file listener
                    // never gets added.
                    Trace.Listeners.Add(catchTrace);

                    // The log folder comes from the WriteLogsFolder setting. An IOException while
                    // creating it falls back to the default folder below, while other errors end
                    // setup in the outer catch.
                    var tracingTo = SharedSettings.CurrentInstance.Settings.GetValue((ValueKey)"WriteLogsFolder").Value as string;
                    if (!string.IsNullOrEmpty(tracingTo))
                    {
                        // trying to create directory for tracing
                        try
                        {
                            var di = new DirectoryInfo(tracingTo);
                            if (!di.Exists)
                            {
                                di.Create();
                            }
                        }
                        catch (IOException)
                        {
                            // let's be silent for this exception
                            tracingTo = null;
                        }
                    }

                    // The default log folder is a fixed subfolder of the user's documents folder.
                    if (string.IsNullOrEmpty(tracingTo))
                    {
                        tracingTo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                                                 "Add-in Express");
                    }

                    this.CoreTraceFolder = tracingTo;

                    this.WebResponseFolder = SharedSettings.CurrentInstance.Settings.GetValue((ValueKey)"WriteWebResponse").Value as string;

                    // Only the default response folder is emptied at startup, so each run holds
                    // only its own request dumps. A folder given by the setting is left as it is,
                    // and any failure here is ignored.
                    if (string.IsNullOrEmpty(this.WebResponseFolder))
                    {
                        this.WebResponseFolder = Path.Combine(tracingTo, "webResponses");

                        // clean webResponsesFolder
                        try
                        {
                            if (!Directory.Exists(this.WebResponseFolder))
                            {
                                Directory.CreateDirectory(this.WebResponseFolder);
                            }
                            else
                            {
                                var allFiles = Directory.GetFiles(this.WebResponseFolder);
                                foreach (var oldFile in allFiles)
                                {
                                    try
                                    {
                                        File.Delete(oldFile);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }

                    // An explicit TraceFile setting is used as the full log path. Otherwise the
                    // path is derived: when the log folder is a network path, the file goes to the
                    // local application data folder instead, and it is named after the host
                    // assembly, for example MyHost.log, or selvenor.log when no name is available.
                    string tracingFileName = SharedSettings.CurrentInstance.Settings.GetValue((ValueKey)"TraceFile").Value as string;
                    if (string.IsNullOrEmpty(tracingFileName))
                    {
                        bool isNetworkPath;
                        try
                        {
                            isNetworkPath = NativeMethods.PathIsNetworkPath(tracingTo);
                        }
                        catch
                        {
                            isNetworkPath = false;
                        }

                        if (isNetworkPath)
                        {
                            tracingFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelveNor");
                        }
                        else
                        {
                            tracingFileName = tracingTo;
                        }

                        if (!Directory.Exists(tracingFileName))
                        {
                            Directory.CreateDirectory(tracingFileName);
                        }

                        string traceProcess = null;
                        if (traceHost != null)
                        {
                            try
                            {
                                traceProcess = traceHost.GetType().Assembly.GetName().Name;
                            }
                            catch
                            {
                            }
                        }

                        if (string.IsNullOrEmpty(traceProcess))
                        {
                            traceProcess = "selvenor";
                        }

                        tracingFileName = Path.Combine(tracingFileName, traceProcess + ".log");
                    }

                    // Any previous log at that path is deleted so the log covers only this run; a
                    // file that cannot be deleted is left in place.
                    if (!string.IsNullOrEmpty(tracingFileName))
                    {
                        if (File.Exists(tracingFileName))
                        {
                            try
                            {
                                File.Delete(tracingFileName);
                            }
                            catch
                            {
                            }
                        }
                    }

                    Trace.Listeners.Add(new IgnoreErrorsTextListener(tracingFileName));
                }
                catch (Exception e)
                {
                    // Setup failures go to the UI helper and are not rethrown.
                    ClassFactory.Instance.UiHelper.UiNotifyError(e);
                }
                finally
                {
                    // let's flush content to preserve it -
                    Trace.Flush();
                    // The buffer listener is detached before its contents are written, so the
                    // replay goes to the remaining listeners, including the new log file when it
                    // was added, and is not captured again.
                    Trace.Listeners.Remove(catchTrace);
                    Trace.WriteLine(catchTrace.ToString());
                }
            }

            // From here on, every trace write is flushed immediately.
            Trace.AutoFlush = true;

            var assembly = (traceHost == null) ? Assembly.GetEntryAssembly() : traceHost.GetType().Assembly;
            Trace.TraceInformation("Started, version {0}", assembly.GetName().Version);
        }

        /// <summary>
        /// TextWriter that copies each string and character written to every wrapped writer, in
        /// order; the base class builds its other overloads on these.
        /// </summary>
        private class ChainStreamWriter : TextWriter
        {
            private readonly TextWriter[] _copyTo;

            public ChainStreamWriter(params TextWriter[] copyTo)
                : base(CultureInfo.InvariantCulture)
            {
                this._copyTo = copyTo;
            }

            public override void Write(string value)
            {
                foreach (var writer in this._copyTo)
                {
                    writer.Write(value);
                }
            }

            public override void Write(char value)
            {
                foreach (var writer in this._copyTo)
                {
                    writer.Write(value);
                }
            }

            /// <summary>
            /// Reports UTF-8 regardless of the encoding the wrapped writers use.
            /// </summary>
            public override System.Text.Encoding Encoding
            {
                get
                {
                    return System.Text.Encoding.UTF8;
                }
            }
        }

        /// <summary>
        /// Per-request trace sink: an optional auto-flushing file, plus a summary of the request's
        /// method, content type and length. The summary is written once, when the tracer is
        /// disposed, so it ends up after the URI line and any body text written through GetWriter.
        /// </summary>
        private class RequestTracer : ITracer
        {
            private readonly TextWriter _writer;

            private readonly HttpWebRequest _rq;
            private bool _headerWritten;
            
            public RequestTracer(string fileName, HttpWebRequest request)
            {
                this._rq = request;

                if (!string.IsNullOrEmpty(fileName))
                {
                    // The tracer owns the writer; if configuring it fails, the writer is disposed
                    // before rethrowing so the file is not left open.
                    var writer = new StreamWriter(fileName);
                    try
                    {
                        writer.AutoFlush = true;
                    }
                    catch
                    {
                        writer.Dispose();
                        throw;
                    }

                    this._writer = writer;
                }
            }

            private void FlushRequestHeader()
            {
                if (!this._headerWritten)
                {
                    if (this._writer != null)
                    {
                        this._writer.WriteLine(string.Format(
                            CultureInfo.CurrentCulture,
                            "Method: {0}\r\nContent-type:{1}\r\nContent-Length:{2}",
                            this._rq.Method,
                            this._rq.ContentType,
                            this._rq.ContentLength));
                    }

                    // Set even when there is no file, so repeated Dispose calls never write the
                    // header twice.
                    this._headerWritten = true;
                }
            }

            public void Dispose()
            {
                this.FlushRequestHeader();
                if (this._writer != null)
                {
                    this._writer.Close();
                }
            }

            /// <summary>
            /// The caller's writer comes first and receives everything; the trace file gets a copy
            /// only when one is open.
            /// </summary>
            public TextWriter GetWriter(TextWriter copyTo)
            {
                if (this._writer != null)
                {
                    return new ChainStreamWriter(copyTo, this._writer);
                }
                else
                {
                    return new ChainStreamWriter(copyTo);
                }
            }

            public void WriteLine(string line)
            {
                if (this._writer != null)
                {
                    this._writer.WriteLine(line);
                }
            }
        }

        /// <summary>
        /// In-memory listener that accumulates all trace text until StartTracing replays it.
        /// </summary>
        private class CatchListener : TraceListener
        {
            private System.Text.StringBuilder sbCatch = new System.Text.StringBuilder();

            public override void Write(string message)
            {
                this.sbCatch.Append(message);
            }

            public override void WriteLine(string message)
            {
                this.sbCatch.AppendLine(message);
            }

            public override string ToString()
            {
                return this.sbCatch.ToString();
            }
        }

        /// <summary>
        /// File listener whose Flush and Write(string) swallow every exception, so a failing log
        /// file does not break code that traces.
        /// </summary>
        private class IgnoreErrorsTextListener : TextWriterTraceListener
        {
            public IgnoreErrorsTextListener(string fileName)
                    : base(fileName)
            {
            }

            [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
            public override void Flush()
            {
                try
                {
                    base.Flush();
                }
                catch
                {
                }
            }

            [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
            public override void Write(string message)
            {
                try
                {
                    base.Write(message);
                }
                catch
                {
                }
            }
        }
    }
}
