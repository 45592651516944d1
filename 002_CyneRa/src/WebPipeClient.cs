/*
 * Runs HTTP requests through an external helper process over named pipes. StartServer is a
 * coroutine that launches the helper, connects the shared request pipe "ME-WebPipe-Requests" and
 * relaunches the helper whenever the connection drops. SendHttpWebRequest registers a
 * NativeWebRequest under a new id and starts a thread that writes one space-separated line to the
 * request pipe. That thread then reads the answer from a per-request pipe named after the id. A
 * failure sets needReset through RequestPipeReset; ResetPipe kills the helper, builds and sends a
 * crash log, closes the pipes so StartServer reconnects, and marks every registered request as
 * failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Debug = UnityEngine.Debug;
using Application = UnityEngine.Application;

public class WebPipeClient
{
    /// <summary>
    /// Set by RequestPipeReset from worker threads; this class only sets the flag and never reads
    /// it.
    /// </summary>
    public bool needReset = false;
    public StreamWriter pipeWriter;
    public NamedPipeClientStream clientRequests;
    /// <summary>
    /// Shared by all instances; incremented under httpWebRequestAccessMutex, so each request gets a
    /// distinct id, which also names its reply pipe.
    /// </summary>
    static int lastId = 0;

    static Dictionary<string, NativeWebRequest> nativeWebRequests = new Dictionary<string, NativeWebRequest>();
    Process myProcess;

    /// <summary>
    /// ONLY used by webpipe client to avoid the massive device log
    /// </summary>
    string deviceInfo = "";

    /// <summary>
    /// Serialises the request-line writes on pipeWriter across request threads, so lines from
    /// different threads do not interleave.
    /// </summary>
    [NonSerialized] public Mutex writerSending = new Mutex();

    public void SetDeviceInfo(string deviceInfo)
    {
        this.deviceInfo = deviceInfo;
    }

    static Mutex httpWebRequestAccessMutex = new Mutex();

    /// <summary>
    /// Requests stay registered until CloseHttpWebRequest removes them; ResetPipe lists and fails
    /// every entry still present.
    /// </summary>
    static Dictionary<int, NativeWebRequest>
        httpWebRequests = new Dictionary<int, NativeWebRequest>();

    /// <summary>
    /// timeout is in seconds: the worker multiplies it by 1000 for its pipe and stopwatch waits.
    /// The returned request is filled in later by the worker thread, and callers can poll isDone.
    /// </summary>
    public NativeWebRequest SendHttpWebRequest(string url,
        Dictionary<string, string> postHeaders = null, byte[] postData = null,
        int timeout = 20, string method = "POST")
    {
        // An out-of-range timeout is only logged; the request is still sent.
        if (timeout <= 0 || timeout > 2000000000)
        {
            Debug.LogError("Sending web request with timeout of " + timeout);
        }

        // Held while the id is assigned and the request is added to the dictionary, so concurrent
        // callers cannot produce duplicate keys.
        httpWebRequestAccessMutex.WaitOne();

        var request = new NativeWebRequest();

        request.id = ++lastId;
        request.url = url;
        request.postData = postData;

        httpWebRequests.Add(request.id, request);

        var thread = new Thread(() =>
        {
            SendWebProcessorRequest(request, url, postHeaders,
                postData, timeout, method);
        }) {Priority = ThreadPriority.BelowNormal};

        thread.Start();

        httpWebRequestAccessMutex.ReleaseMutex();
        return request;
    }


    public bool IsWebPipeConnected()
    {
        return clientRequests != null && clientRequests.IsConnected && pipeWriter != null;
    }

    /// <summary>
    /// Runs on the request thread. Every early exit sets isDone, and error where applicable, so a
    /// caller polling the request is not left waiting.
    /// </summary>
    public void SendWebProcessorRequest(NativeWebRequest request, string url,
        Dictionary<string, string> headers, byte[] postdata, int timeout, string method)
    {
        // Waits up to 200,000 ms in 30 ms steps, about 6,667 checks, for StartServer to establish
        // the connection.
        var connectionTimeout = 200_000;
        while (!IsWebPipeConnected())
        {
            Thread.Sleep(30);
            if ((connectionTimeout -= 30) <= 0)
            {
                request.isDone = true;
                request.error = "Webpipe not connected";
                RequestPipeReset();
                return;
            }
        }

        // Waits at most 2 seconds for another thread to finish writing.
        if (!writerSending.WaitOne(2000))
        {
            request.isDone = true;
            request.error = "Webpipe timed out";
            RequestPipeReset();
            return;
        }


        var b64EncodedBodyData = "";
        if (postdata != null && postdata.Length != 0)
        {
            b64EncodedBodyData = Convert.ToBase64String(postdata);
        }

        var b64EncodedHeaders = "";
        if (headers != null && headers.Count > 0)
        {
            // Despite its name, first becomes true after the first pair, so "&" goes only between
            // pairs; for example, {a:"1 2", b:"x"} becomes a=1%202&b=x.
            var first = false;
            foreach (var keyValuePair in headers)
            {
                if (!first)
                {
                    first = true;
                }
                else
                {
                    b64EncodedHeaders += "&";
                }

                b64EncodedHeaders += keyValuePair.Key + "=" + Uri.EscapeDataString(keyValuePair.Value);
            }
        }
        
        // Spaces separate fields in the protocol line, so one left in the URL would shift every
        // later field.
        if (url.Contains(" "))
        {
            Debug.LogError("Un-escaped spaces got to webpipe in url \"" + url + "\". Please fix this upstream.");
            url = url.Replace(" ", "%20");
        }

        // Fields: id, url, timeout, headers, base64 body, method. An empty headers or body field
        // leaves two spaces in a row.
        var protocolString = request.id + " " + url + " " +
                             timeout + " " + b64EncodedHeaders + " " +
                             b64EncodedBodyData + " " + method;

        try
        {
            if (pipeWriter != null)
            {
                pipeWriter.WriteLine(protocolString);
                pipeWriter.Flush();
            }
        }
        catch (Exception)
        {
            // The mutex must be released on this path too, or every later request would time out
            // waiting for it.
            writerSending.ReleaseMutex();
            RequestPipeReset();
            Debug.LogError("Webpipe writer not available. Might be because it crashed on another request, so let's wait a bit to see if they reply. This is the request we were trying to send: " + url);
            return;
        }

        writerSending.ReleaseMutex();

        var clockStart = Stopwatch.StartNew();

        // The helper answers each request on its own pipe named after the request id.
        var replyPipe = new NamedPipeClientStream("ME-WebPipe-" + request.id);

        // Keeps retrying Connect, pausing 30 ms after each failure, until connected or the timeout
        // has passed since the request line was written.
        while (!replyPipe.IsConnected && clockStart.ElapsedMilliseconds < timeout * 1000)
        {
            try
            {
                replyPipe.Connect(timeout * 1000);
            }
            catch (Exception)
            {
                Thread.Sleep(30);
            }
        }

        if (!replyPipe.IsConnected && clockStart.ElapsedMilliseconds >= timeout * 1000)
        {
            request.error = "Reply pipe timed out";
            request.isDone = true;
            RequestPipeReset();
            Debug.LogError("Reply pipe timed out, this is the requested url: ");
            Debug.LogError(url);
            return;
        }

        if (replyPipe != null && replyPipe.IsConnected)
        {
            while (IsWebPipeConnected() && replyPipe.IsConnected && !request.isDone &&
                   (clockStart.ElapsedMilliseconds < timeout * 1000))
            {
                try
                {
                    string line = null;
                    var b64ResponseBytes = "";

                    var sr = new StreamReader(replyPipe);

                    if (sr != null && replyPipe.IsConnected)
                    {
                        if ((line = sr.ReadLine()) != null && !String.IsNullOrEmpty(line))
                        {
                            // The expected reply is "id state payload". Any other field count is
                            // treated as a broken helper and triggers a reset.
                            var statusCodeStateError = line.Split(' ');
                            if (statusCodeStateError.Length == 3)
                            {
                                var requestId = statusCodeStateError[0];

                                var state = statusCodeStateError[1];
                                b64ResponseBytes = statusCodeStateError[2];

                                if (state == "OK")
                                {
                                    var whiteSpace = new HashSet<char>
                                    {
                                        '\t', '\n', '\r', ' '
                                    };

                                    // Counts the non-whitespace characters so the payload can be
                                    // padded to a length Convert.FromBase64String accepts; for
                                    // example, 6 characters get "==" added.
                                    var redundants = b64ResponseBytes.Count(c => !whiteSpace.Contains(c));

                                    if (redundants % 4 != 0)
                                    {
                                        b64ResponseBytes += new string('=', 4 - redundants % 4);
                                    }

                                    var responseBytes = Convert.FromBase64String(b64ResponseBytes);
                                    request.bytes = responseBytes;
                                    request.bytesDownloaded = responseBytes == null ? 0 : responseBytes.Length;
                                }
                                else
                                {
                                    // On a non-OK state the payload is the error text, with
                                    // underscores standing in for spaces.
                                    request.error = b64ResponseBytes.Replace('_', ' ');
                                }

                                request.isDone = true;
                                break;
                            }

                            request.error = "Webpipe fail";
                            request.isDone = true;
                            RequestPipeReset();
                            Debug.LogError("Got a bad response from the webpipe, this is the line: " + line +
                                           ". This probably means one of the webpipes crashed. The request we were trying to do:");
                            Debug.LogError(url);
                            break;
                        }
                    }

                    if (sr != null)
                    {
                        sr.Close();
                        sr = null;
                    }
                }
                catch (Exception e)
                {
                    RequestPipeReset();
                    Debug.LogError("Webpipe reply exception, the error is: " + e.ToString() + ". Request was:");
                    Debug.LogError(url);
                    break;
                }

                Thread.Sleep(30);
            }

            // Reached when the loop ended without a usable reply, for example when the pipe
            // disconnected or the timeout ran out.
            if (request != null && !request.isDone)
            {
                request.error = "timed out " + clockStart.ElapsedMilliseconds;
                request.isDone = true;
            }

            replyPipe.Dispose();
        }
    }

    /// <summary>
    /// Only flags the problem; the actual teardown happens in ResetPipe.
    /// </summary>
    public void RequestPipeReset()
    {
        needReset = true;
    }

    /// <summary>
    /// Builds a diagnostic log, tears the connection down, then sends the log. Each diagnostic step
    /// has its own try block, so one failing step does not stop the teardown.
    /// </summary>
    public void ResetPipe()
    {
        var crash_log = "";

        try
        {
            if (!myProcess.HasExited)
            {
                myProcess.Kill();
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e.ToString());
        }

        try
        {
            // Standard error is readable because StartServer starts the process with
            // RedirectStandardError.
            crash_log += "\n\n\nHere's what I got from the dying process:\n\n" +
                         "Error code is: " + myProcess.ExitCode +
                         "\n\n" +
                         "stderr:\n" +
                         myProcess.StandardError.ReadToEnd();
        }
        catch (Exception e)
        {
            Debug.LogError(e.ToString());
        }

        try
        {
            crash_log += "\n\nHere's the stacktrace that got me here:";
            var stackTrace = new StackTrace();
            for (var i = 0; i < stackTrace.FrameCount; i++)
            {
                crash_log += "\n" + stackTrace.GetFrame(i).GetFileName() + ":" + stackTrace.GetFrame(i).GetFileLineNumber() +
                             "  " + stackTrace.GetFrame(i).GetMethod();
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e.ToString());
        }

        try
        {
            var appLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "..\\LocalLow\\CyneRa\\CyneRa 3D\\output_log.txt");

            // Copying the log to a file named with the current tick count lets it be read while
            // the live log may still be open elsewhere.
            var appLogCopy = appLog + "." + DateTime.Now.Ticks.ToString() + ".crash";

            if (File.Exists(appLogCopy))
            {
                File.Delete(appLogCopy);
            }

            File.Copy(appLog, appLogCopy, true);

            using (StreamReader sr = File.OpenText(appLogCopy))
            {
                string s = sr.ReadToEnd();

                // Keeps only the last 100,000 characters.
                if (s.Length > 100_000)
                {
                    s = s.Substring(s.Length - 100_000);
                }

                crash_log += "\n\n\n\nAnd here's the entire app log. Golly, what fun:\n" + s;
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e.ToString());
        }

        crash_log += "\n\nAt time of death, there were " + httpWebRequests.Count + " requests active:\n";

        foreach (var webRequestKey in httpWebRequests.Keys)
        {
            crash_log += "\t" + httpWebRequests[webRequestKey] + "\n";
        }

        // Nulling the writer and stream makes IsWebPipeConnected false, which ends StartServer's
        // wait loop so it relaunches the helper.
        if (pipeWriter != null)
        {
            pipeWriter.Close();
            pipeWriter = null;
        }

        if (clientRequests != null)
        {
            clientRequests.Close();
            clientRequests = null;
        }

        // Every request still registered is marked as finished with error "Killed", so pollers
        // stop waiting for a reply that will not arrive.
        foreach (var kvp in httpWebRequests)
        {
            kvp.Value.error = "Killed";
            kvp.Value.isDone = true;
        }

        foreach (var process in Process.GetProcessesByName("CyneRaWebPipe"))
        {
            process.Kill();
        }

        foreach (var process in Process.GetProcessesByName("CyneRaWebPipe3.5"))
        {
            process.Kill();
        }

        foreach (var process in Process.GetProcessesByName("CyneRaWebPipe4.5"))
        {
            process.Kill();
        }

        SendWebPipeErrorLog(crash_log);
    }

    /// <summary>
    /// Never ends on its own: each pass kills stale helpers, starts a new one, connects, then
    /// yields once per second while the connection holds.
    /// </summary>
    public System.Collections.IEnumerator StartServer()
    {
        var assetPath = Application.dataPath + Path.DirectorySeparatorChar +
                        ".." + Path.DirectorySeparatorChar +
                        ".." + Path.DirectorySeparatorChar +
                        "Webpipeconfig.txt";

        // Any old copy of the config is deleted first, so the persistent copy exists only when the
        // file is present next to the application folder.
        var persistentDataPath = Application.persistentDataPath +
                                 Path.DirectorySeparatorChar +
                                 "Webpipeconfig.txt";
        
        if(File.Exists(persistentDataPath))
        {
            File.Delete(persistentDataPath);
        }

        if (File.Exists(assetPath))
        {
            File.Copy(assetPath, persistentDataPath);
        }

        while (true)
        {
            Debug.Log("PIPE: StartServer. Kill old pipes");
            
            foreach (var process in Process.GetProcessesByName("CyneRaWebPipe"))
            {
                process.Kill();
            }
            
            foreach (var process in Process.GetProcessesByName("CyneRaWebPipe3.5"))
            {
                process.Kill();
            }

            foreach (var process in Process.GetProcessesByName("CyneRaWebPipe4.5"))
            {
                process.Kill();
            }
            
            try
            {
                myProcess = new Process();
                myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                myProcess.StartInfo.CreateNoWindow = true;
                // Picks the 4.5 executable when the .NET Framework 4 Full registry key has a
                // Release value, and the 3.5 executable otherwise.
                var dotNetVersion = Registry
                        .LocalMachine.OpenSubKey("Software\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full")?
                        .GetValue("Release");
                var webpipeExecutableName = "CyneRaWebPipe" + (dotNetVersion == null ? "3.5" : "4.5")+ ".exe";
                Debug.Log("Webpipe version is: " + webpipeExecutableName);
                myProcess.StartInfo.FileName =  Application.dataPath + "/StreamingAssets/" + webpipeExecutableName;
                myProcess.StartInfo.UseShellExecute = false;
                myProcess.StartInfo.RedirectStandardError = true;
                myProcess.Start();
            }
            catch (Exception e)
            {
                Debug.Log(e);
            }

            // Counts connection tries for this launch; it restarts at 0 on each pass of the outer
            // loop.
            var connectionAttempts = 0;

            while (!IsWebPipeConnected())
            {
                connectionAttempts++;
                try
                {
                    if (clientRequests == null)
                    {
                        Debug.Log("Creating ME-WebPipe Client");
                        clientRequests = new NamedPipeClientStream("ME-WebPipe-Requests");
                    }

                    if (!clientRequests.IsConnected)
                    {
                        clientRequests.Connect(1000);
                        Debug.Log("ME-WebPipe connected");
                    }
                }
                catch (Exception e)
                {
                    Debug.Log(e.Message);
                }

                // The writer is created only once the stream is connected, and IsWebPipeConnected
                // requires it too.
                if (pipeWriter == null && clientRequests != null && clientRequests.IsConnected)
                {
                    pipeWriter = new StreamWriter(clientRequests);
                }

                if (!IsWebPipeConnected())
                {
                    // Allows 5 tries about a second apart; after the fifth failure the outer loop
                    // kills and relaunches the helper without waiting.
                    if (connectionAttempts < 5)
                    {
                        Debug.Log("ME-WebPipe connection failed, retrying in 1s");
                    }
                    else
                    {
                        Debug.Log("ME-WebPipe connection failed 5 times... attempting to restart server");
                        break;
                    }

                    yield return new UnityEngine.WaitForSeconds(1);
                }
            }

            while (IsWebPipeConnected())
            {
                yield return new UnityEngine.WaitForSeconds(1);
            }
        }
    }


    /// <summary>
    /// Does nothing when the log file is missing. Whatever is sent, the log is then copied to a
    /// ".sent" file that replaces any earlier copy.
    /// </summary>
    public void SendWebPipeErrorLog(string dataToAppend)
    {
        // We can't send crash reports from the image maker
        if (SocialManager.Instance.isImageMaker) return;

        var webpipeLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "..\\LocalLow\\CyneRa\\CyneRa 3D\\Webpipelog.txt");

        if (File.Exists(webpipeLog))
        {
            var fileInfo = new FileInfo(webpipeLog);

            // A log over 1,000,000 bytes is not uploaded; a short note is passed on instead.
            if (fileInfo.Length > 1_000_000)
            {
                SocialManager.Instance.EmailCrashReport(deviceInfo,
                    "Webpipe log file was greater than 1 megabyte - skipping upload", false, null, true);
            }
            else
            {
                var fileBuffer = fileInfo.OpenRead();

                var dataBuffer = new byte[fileInfo.Length];
                fileBuffer.Read(dataBuffer, 0, dataBuffer.Length);
                fileBuffer.Close();

                var oldLength = dataBuffer.Length;
                // The appended text is encoded as ASCII, so characters outside ASCII become '?'.
                // The combined bytes are then base64-encoded.
                Array.Resize(ref dataBuffer, dataBuffer.Length + System.Text.Encoding.ASCII.GetByteCount(dataToAppend));
                System.Text.Encoding.ASCII.GetBytes(dataToAppend).CopyTo(dataBuffer, oldLength);

                var dataString = Convert.ToBase64String(dataBuffer);
                SocialManager.Instance.EmailCrashReport(deviceInfo, dataString, true, null, true);
            }

            if (File.Exists(webpipeLog + ".sent"))
            {
                File.Delete(webpipeLog + ".sent");
            }

            File.Copy(webpipeLog, webpipeLog + ".sent");
        }
    }

    /// <summary>
    /// Callers should call this once they are done with a request; otherwise it stays in
    /// httpWebRequests and appears in later crash logs.
    /// </summary>
    public void CloseHttpWebRequest(NativeWebRequest request)
    {
        httpWebRequests.Remove(request.id);
    }

    /// <summary>
    /// Kills the launched process and any process named "CyneRaWebPipe", ignoring failures such as
    /// a process that has already exited.
    /// </summary>
    public void Close()
    {
        if (myProcess != null)
        {
            try
            {
                myProcess.Kill();
            }
            catch
            {
                // ignored
            }
        }

        foreach (var proc in Process.GetProcessesByName("CyneRaWebPipe"))
        {
            try
            {
                proc.Kill();
            }
            catch
            {
                // ignored
            }
        }
    }
}
