/*
 * Runs a loopback-only HTTP server for the board page: GET and PUT on /api/board read and replace
 * one JSON file in the data folder, and any other GET serves a file from the board folder beside
 * the executable. The constructor picks the port and starts a background thread that answers one
 * request at a time through Answer, which writes every reply through Send. Dispose closes the
 * listener, which makes the waiting GetContext throw and ends that thread's loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

// Serves the board page and its data to BoardForm on http://127.0.0.1:PORT/ only.
internal sealed class BoardServer : IDisposable {
    private readonly HttpListener listener = new HttpListener();
    private readonly string dataFile;
    private readonly string pageFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "board");

    internal int Port { get; private set; }

    internal BoardServer(string dataFolder) {
        // Created up front so the first PUT can write board.json without checking for the folder.
        Directory.CreateDirectory(dataFolder);
        dataFile = Path.Combine(dataFolder, "board.json");
        // HttpListener cannot pick a port itself, so a free one is borrowed from the system first.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
        listener.Start();
        // A background thread does not keep the process running once the foreground threads have
        // ended.
        new Thread(Serve) { IsBackground = true }.Start();
    }

    private void Serve() {
        while (listener.IsListening) {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (HttpListenerException) { return; }
            catch (ObjectDisposedException) { return; }
            // Client hang-ups surface as IOException or HttpListenerException and only drop that
            // one reply; the finally closes every response, including after an early return inside
            // Answer.
            try { Answer(context.Request, context.Response); }
            catch (IOException) { }
            catch (HttpListenerException) { }
            finally { context.Response.Close(); }
        }
    }

    private void Answer(HttpListenerRequest request, HttpListenerResponse response) {
        string path = request.Url.AbsolutePath;
        if (path == "/api/board" && request.HttpMethod == "GET") {
            // With no saved file yet, the answer is an empty object rather than 404.
            Send(response, 200, "application/json", File.Exists(dataFile) ? File.ReadAllBytes(dataFile) : Encoding.UTF8.GetBytes("{}"));
        } else if (path == "/api/board" && request.HttpMethod == "PUT") {
            string body;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            object parsed;
            try { parsed = new JavaScriptSerializer().DeserializeObject(body); }
            catch (Exception error) when (error is ArgumentException || error is InvalidOperationException) { parsed = null; }
            // Text that does not parse (or is empty) is refused so the saved file always stays readable.
            if (parsed == null) {
                Send(response, 400, "text/plain", Encoding.UTF8.GetBytes("not JSON"));
                return;
            }
            try {
                // The body is stored exactly as received, not re-serialised, and without a
                // byte-order mark, so a later GET returns the same text that was put.
                File.WriteAllText(dataFile, body, new UTF8Encoding(false));
            } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) {
                // Said as a failure, so the page never takes it for a saved board.
                Send(response, 500, "text/plain", Encoding.UTF8.GetBytes(error.Message));
                return;
            }
            Send(response, 204, null, new byte[0]);
        } else {
            // Only files lying directly in the page folder are served, never a path below or above it.
            string name = path == "/" ? "index.html" : Uri.UnescapeDataString(path.Substring(1));
            string file = Path.Combine(pageFolder, name);
            // Decoding happens before this check, so '/..%2Fx.exe' becomes '../x.exe', whose file
            // name 'x.exe' differs from it and gets 404; a POST to /api/board also ends up here
            // and gets 404.
            if (request.HttpMethod != "GET" || name != Path.GetFileName(name) || !File.Exists(file)) {
                Send(response, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
                return;
            }
            string extension = Path.GetExtension(name);
            Send(response, 200, extension == ".html" ? "text/html" : extension == ".css" ? "text/css"
                : extension == ".js" ? "text/javascript" : "application/octet-stream", File.ReadAllBytes(file));
        }
    }

    private static void Send(HttpListenerResponse response, int status, string type, byte[] body) {
        response.StatusCode = status;
        // The 204 reply passes a null type, which leaves Content-Type unset.
        if (type != null) response.ContentType = type + "; charset=utf-8";
        // Every request then reaches the server, so a reload never shows a cached, older board.
        response.Headers["Cache-Control"] = "no-store";
        // The length is set before any byte of the body is written.
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
    }

    public void Dispose() {
        listener.Close();
    }
}
