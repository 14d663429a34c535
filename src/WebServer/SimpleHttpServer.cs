/*
 * Runs an HttpListener on a chosen port with a background thread that accepts requests and hands
 * each one to ClientConnection. ClientConnection adds CORS headers, raises the static
 * NewClientRequest event with the request path, asks the overridable ProcessRequest for an
 * FQHttpResponse, and writes that response through Response. Start stops any earlier listener
 * first. If the listener cannot start, a background thread retries every five seconds until it
 * succeeds or Stop is called. The isRunning and isStop flags are shared between the caller's
 * thread, the listen loop and the retry loop. FQHttpResponse carries status, content type,
 * headers, and either in-memory bytes or a file name, and offers factories for common JSON
 * replies.
 */
using System;
using System.Threading;
using System.IO;
using System.Net;
using System.Text;
using System.Net.Sockets;

namespace SQLServer2MongoDb.WebServer
{
    public class SimpleHttpServer
    {
        private Thread _serverThread;
        private HttpListener _listener;
        private int _port;
        /// <summary>
        /// Read by the listen loop on each pass; clearing it ends the loop after the current wait
        /// finishes.
        /// </summary>
        public bool isRunning;
        /// <summary>
        /// Fixed at construction; the constructor throws when the host has no IPv4 address.
        /// </summary>
        public readonly string LocalIPV4;

        public int Port
        {
            get { return _port; }
        }

        /// <summary>
        /// Static, so a handler sees requests from every server instance. It is raised on the
        /// listener callback thread before ProcessRequest runs.
        /// </summary>
        public static event EventHandler<string> NewClientRequest;

        public SimpleHttpServer()
        {
            LocalIPV4 = GetLocalIPAddress();
        }

        /// <summary>
        /// Returns the first InterNetwork (IPv4) address in the DNS list for this host name,
        /// skipping any IPv6 entries.
        /// </summary>
        protected string GetLocalIPAddress()
        {
            foreach (IPAddress ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            throw new Exception("Cannot get local ip address, please connect to another network");
        }

        /// <summary>
        /// Uses the address found at construction and the port from the last Start; before any
        /// Start the port is 0.
        /// </summary>
        public string GetWebServerAddress()
        {
            return $"http://{LocalIPV4}:{_port}";
        }

        /// <summary>
        /// Start server at port
        /// </summary>
        /// <param name="port">port listen client connect</param>
        public void Start(int port)
        {
            _port = port;
            // Stop tears down any earlier listener and thread and sets isStop. Resetting isStop
            // afterwards lets a failure in this start begin a retry loop.
            Stop();
            isStop = false;
            StartWebServer();
        }

        /// <summary>
        /// Stays true until Start is called; the retry loop runs only while it is false.
        /// </summary>
        private bool isStop = true;
        private Thread _retryThread;
        private bool StartWebServer()
        {
            try
            {
                // A fresh listener is built on each attempt. The "+" prefix binds every host name
                // on the port, which on Windows needs elevated rights or a URL reservation;
                // otherwise Start throws and the catch block schedules retries.
                _listener = new HttpListener();
                _listener.IgnoreWriteExceptions = true;
                _listener.Prefixes.Add("http://+:" + _port + "/");
                _listener.Start();

                isRunning = true;
                isStop = false;
                // A background thread, so it does not keep the process alive after the application
                // exits.
                _serverThread = new Thread(Listen);
                _serverThread.IsBackground = true;
                _serverThread.Start();

                return true;
            }
            catch (Exception ex)
            {
                // one retry thread at a time: a failed try inside it keeps its own loop going
                if (!isStop && (_retryThread == null || !_retryThread.IsAlive))
                {
                    // Sleeps 5 seconds before each attempt. After an initial failure, attempts
                    // follow at about 5, 10 and 15 seconds, continuing until StartWebServer
                    // returns true or isStop becomes true.
                    _retryThread = new Thread(() =>
                    {
                        while (!isStop)
                        {
                            Thread.Sleep(5 * 1000);
                            if (StartWebServer())
                            {
                                break;
                            }
                        }
                    })
                    { IsBackground = true };
                    _retryThread.Start();
                }
            }
            // Returns false both when a retry thread has just been started and when one is already
            // running; Start ignores this result.
            return false;
        }

        /// <summary>
        /// Stop server
        /// </summary>
        public void Stop()
        {
            // isRunning is cleared first so the listen loop exits. Abort is then attempted, and
            // any exception it throws is swallowed, including the one runtimes without thread
            // abort support raise.
            isRunning = false;
            isStop = true;
            if (_serverThread != null && _serverThread.IsAlive)
            {
                try
                {
                    _serverThread.Abort();
                }
                catch
                { }
            }
            // The listener is closed and nulled only while it is listening; a listener that never
            // started stays in the field until the next StartWebServer replaces it.
            if (_listener != null && _listener.IsListening)
            {
                try
                {
                    _listener.Stop();
                    _listener.Close();
                    _listener = null;
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Each pass begins one asynchronous accept and waits until that accept completes. The next
        /// accept therefore begins as soon as a request arrives, while earlier requests may still
        /// be running in their callbacks. Exceptions are ignored, and the loop continues while
        /// isRunning is true.
        /// </summary>
        private void Listen()
        {
            while (isRunning)
            {
                try
                {
                    _listener.BeginGetContext(ClientConnection, _listener).AsyncWaitHandle.WaitOne();
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Runs as the accept callback. Any exception from EndGetContext, an event handler or
        /// ProcessRequest becomes a 500 JSON response. The finally block writes whatever response
        /// exists once a context was obtained; if EndGetContext itself failed, nothing is sent.
        /// </summary>
        private void ClientConnection(IAsyncResult res)
        {
            HttpListenerContext context = null;
            FQHttpResponse response = null;
            try
            {
                context = ((HttpListener)res.AsyncState).EndGetContext(res);

                // OPTIONS and POST receive the same allow headers, and every request, GET
                // included, receives Allow-Origin "*". The Max-Age of 1728000 seconds is 20 days.
                // An OPTIONS request is not answered here; it still goes through ProcessRequest,
                // so Route can answer it with, for example, a 405.
                if (context.Request.HttpMethod == "OPTIONS")
                {
                    context.Response.AddHeader("Access-Control-Allow-Headers", "Content-Type, Accept, X-Requested-With");
                    context.Response.AddHeader("Access-Control-Allow-Methods", "GET, POST");
                    context.Response.AddHeader("Access-Control-Max-Age", "1728000");
                }
                else if (context.Request.HttpMethod == "POST")
                {
                    context.Response.AddHeader("Access-Control-Allow-Headers", "Content-Type, Accept, X-Requested-With");
                    context.Response.AddHeader("Access-Control-Allow-Methods", "GET, POST");
                    context.Response.AddHeader("Access-Control-Max-Age", "1728000");
                }
                context.Response.AppendHeader("Access-Control-Allow-Origin", "*");


                // The handler is copied to a local before the null check, so a handler removed
                // between the check and the call cannot cause a NullReferenceException.
                var handler = NewClientRequest;
                handler?.Invoke(this, context.Request.Url.AbsolutePath);

                response = ProcessRequest(context);
            }
            catch (Exception ex)
            {
                response = FQHttpResponse.ServerError(ex.Message);
            }
            finally
            {
                if (context != null)
                {
                    Response(context, response);
                }
            }
        }

        /// <summary>
        /// Override this method to process request and build response
        /// </summary>
        /// <param name="context"></param>
        /// <returns>response sent to the client; null sends an empty 200 response.</returns>
        protected virtual FQHttpResponse ProcessRequest(HttpListenerContext context)
        {
            return FQHttpResponse.NotFound();
        }

        /// <summary>
        /// Writes the status, description, UTF-8 encoding, optional Date, Last-Modified and
        /// Accept-Ranges headers, then the Data bytes and the file at FileName when each is set. A
        /// null response produces an empty 200 that echoes the request's Content-Type. Every
        /// exception, including writes to a closed connection, is swallowed, so a broken client
        /// cannot end the callback thread with an error.
        /// </summary>
        private void Response(HttpListenerContext context, FQHttpResponse response)
        {
            try
            {
                // Responses built without a ContentType, such as those from the Ok factories, echo
                // the request's Content-Type.
                context.Response.ContentType = response?.ContentType ?? context.Request.ContentType;
                if (response != null)
                {
                    context.Response.StatusCode = (int)response.StatusCode;
                    // When no description is given, the enum name is used; for example,
                    // HttpStatusCode.NotFound gives "NotFound".
                    context.Response.StatusDescription = response.StatusDesc == null ? response.StatusCode.ToString() : response.StatusDesc;
                    context.Response.ContentEncoding = Encoding.UTF8;

                    if (response.LastModifier != null)
                    {
                        context.Response.AddHeader("Date", DateTime.Now.ToString("r"));
                        context.Response.AddHeader("Last-Modified", response.LastModifier);
                    }

                    if (response.AcceptRanges != null)
                    {
                        context.Response.AddHeader("Accept-Ranges", response.AcceptRanges);
                    }

                    // Content-Length is set from the byte count before the write. Zero-length or
                    // null Data writes no body.
                    if (response.Data != null && response.Data.Length > 0)
                    {
                        try
                        {
                            context.Response.ContentLength64 = response.Data.Length;
                            context.Response.OutputStream.Write(response.Data, 0, response.Data.Length);
                            context.Response.OutputStream.Flush();
                        }
                        catch (Exception ex)
                        {
                            context.Response.StatusCode = 400;
                        }
                    }
                    // The file is opened with FileShare.ReadWrite, so a file another process still
                    // has open for writing can be read. It is copied in 16 KB chunks, and its
                    // length at open time becomes Content-Length. The copy always starts at byte 0
                    // and sends the whole file.
                    if (response.FileName != null)
                    {
                        try
                        {
                            using (var input = new FileStream(response.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {

                                // Compose a response
                                context.Response.ContentLength64 = input.Length;

                                // Copy the file to output stream
                                var buffer = new byte[16 * 1024];
                                int read;

                                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    context.Response.OutputStream.Write(buffer, 0, read);
                                }
                                input.Close();
                                context.Response.OutputStream.Flush();
                            }
                        }
                        catch (Exception ex)
                        {
                            context.Response.StatusCode = 400;
                        }
                    }
                }
                else
                {
                    context.Response.StatusCode = 200;
                }
                // Closing the output stream and then the response ends the exchange; both calls
                // are inside the outer try, so a failure here is ignored.
                context.Response.OutputStream.Close();
                context.Response.Close();
            }
            catch
            { }
        }
    }

    /// <summary>
    /// Plain holder filled either by a constructor or by object initializers in the factories;
    /// Response decides how the fields are sent.
    /// </summary>
    public class FQHttpResponse
    {
        public byte[] Data { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        public string StatusDesc { get; set; }

        public string ContentType { get; set; }

        /// <summary>
        /// Format: ddd, dd MMM yyyy HH:mm:ss GMT
        /// </summary>
        public string LastModifier { get; set; }

        public string AcceptRanges { get; set; }

        public string FileName { get; set; }

        /// <summary>
        /// The overloads differ only in which fields they set. Fields left out stay null, so
        /// Response falls back to the enum name for the description and to the request's
        /// Content-Type.
        /// </summary>
        public FQHttpResponse(HttpStatusCode statusCode, string statusDesc, string contentType, byte[] data)
        {
            Data = data;
            StatusCode = statusCode;
            StatusDesc = statusDesc;
            ContentType = contentType;
        }
        public FQHttpResponse(HttpStatusCode statusCode, string contentType, byte[] data)
        {
            Data = data;
            StatusCode = statusCode;
            ContentType = contentType;
        }
        public FQHttpResponse(HttpStatusCode statusCode, string statusDesc)
        {
            StatusCode = statusCode;
            StatusDesc = statusDesc;
        }
        public FQHttpResponse(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
        }
        public FQHttpResponse(HttpStatusCode statusCode, byte[] data, string contentType)
        {
            Data = data;
            StatusCode = statusCode;
            ContentType = contentType;
        }
        public FQHttpResponse(HttpStatusCode statusCode, byte[] data)
        {
            Data = data;
            StatusCode = statusCode;
        }

        public FQHttpResponse()
        {

        }

        public static FQHttpResponse Ok()
        {
            return new FQHttpResponse(HttpStatusCode.OK);
        }

        /// <summary>
        /// Ok(string) and Ok(object) send UTF-8 bytes with no ContentType. The Json variants set
        /// application/json instead.
        /// </summary>
        public static FQHttpResponse Ok(string data)
        {
            var bData = Encoding.UTF8.GetBytes(data);
            return new FQHttpResponse(HttpStatusCode.OK, bData);
        }

        public static FQHttpResponse Ok(object objData)
        {
            var data = Newtonsoft.Json.JsonConvert.SerializeObject(objData);
            var bData = Encoding.UTF8.GetBytes(data);
            return new FQHttpResponse(HttpStatusCode.OK, bData);
        }

        public static FQHttpResponse Json(string data)
        {
            var bData = Encoding.UTF8.GetBytes(data);
            return new FQHttpResponse(HttpStatusCode.OK, bData, "application/json");
        }

        public static FQHttpResponse Json(object objData)
        {
            var data = Newtonsoft.Json.JsonConvert.SerializeObject(objData);
            var bData = Encoding.UTF8.GetBytes(data);
            return new FQHttpResponse(HttpStatusCode.OK, bData, "application/json");
        }

        /// <summary>
        /// The error factories share one shape: a JSON body with code and message, where code
        /// matches the HTTP status. For example, BadRequest("x") sends a 400 with
        /// {"code":400,"message":"x"}.
        /// </summary>
        public static FQHttpResponse NotFound()
        {
            var data = new
            {
                code = 404,
                message = "404 Page Not Found"
            };
            var bData = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(data));
            return new FQHttpResponse(HttpStatusCode.NotFound, bData, "application/json");
        }

        public static FQHttpResponse BadRequest(string message)
        {
            var data = new
            {
                code = 400,
                message = message
            };
            var bData = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(data));
            return new FQHttpResponse(HttpStatusCode.BadRequest, bData, "application/json");
        }

        public static FQHttpResponse MethodNotAllowed()
        {
            var data = new
            {
                code = 405,
                message = "405 Method Not Allowed"
            };
            var bData = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(data));
            return new FQHttpResponse(HttpStatusCode.MethodNotAllowed, bData, "application/json");
        }

        public static FQHttpResponse Unauthorized(string message)
        {
            var data = new
            {
                code = 401,
                message = message
            };
            var bData = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(data));
            return new FQHttpResponse(HttpStatusCode.Unauthorized, bData, "application/json");
        }

        public static FQHttpResponse ServerError(string message)
        {
            var data = new
            {
                code = 500,
                message = message
            };
            var bData = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(data));
            return new FQHttpResponse(HttpStatusCode.InternalServerError, bData, "application/json");
        }

        /// <summary>
        /// The "r" format writes the given value in the RFC 1123 pattern that LastModifier expects,
        /// without converting it to UTC.
        /// </summary>
        public static FQHttpResponse ImageJPG(byte[] imageData, DateTime lastModifier)
        {
            return new FQHttpResponse(HttpStatusCode.OK, imageData, "image/jpeg")
            {
                LastModifier = lastModifier.ToString("r")
            };
        }

        /// <summary>
        /// Only the path is stored; Response opens the file when it writes. Because LastModifier is
        /// set, Response also adds Date and Last-Modified headers.
        /// </summary>
        public static FQHttpResponse VideoMP4(string videoFileName, DateTime lastModifier)
        {
            return new FQHttpResponse(HttpStatusCode.OK)
            {
                FileName = videoFileName,
                ContentType = "video/mp4",
                AcceptRanges = "bytes",
                LastModifier = lastModifier.ToString("r")
            };
        }
    }
}
