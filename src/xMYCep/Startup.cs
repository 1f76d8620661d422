/*
 * Hosts an ASP.NET Core app whose custom middleware relays work between HTTP callers and worker
 * processes connected over WebSockets. Workers connect on /ws and are stored in
 * ClientWSConnections, keyed by the ID from their request header. An invoke request is parsed and
 * routed to its worker's socket. It is first registered in that worker's RequestsInFlight under
 * the HTTP TraceIdentifier, then sent in chunks while holding the worker's SendLock. The HTTP
 * thread then blocks on the entry's SyncWork until the entry is completed, the connection fails,
 * or ten minutes pass. Status counters and peaks shared by all requests feed the /DumpHT text
 * report.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using System.Buffers;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Net;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration.UserSecrets;
using System.Linq;
using System.Collections.Generic;
using Serilog;
using Newtonsoft.Json;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Net.NetworkInformation;
using System.Xml.Serialization;
using static xMYCep.xMYCep;

namespace xMYCep
{
    public class Startup
    {
        /// <summary>
        /// Largest frame PrepContextSendAndWaitForResponse writes per SendAsync call. For example,
        /// a 150000-byte serialized request goes out as frames of 64240, 64240 and 21520 bytes, and
        /// only the last carries end-of-message.
        /// </summary>
        public const int SENDBUFFERCHUNKSIZE = 64240;
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        /// <summary>
        /// Configuration passed in by the host; kept for the app's lifetime.
        /// </summary>
        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // Registers the Razor Pages services that MapRazorPages in Configure depends on.
            services.AddRazorPages();

            //-- This is the max size of the upload. We need to raise this to get any binary content of any size
            services.Configure<KestrelServerOptions>(options =>
            {
                // Server-wide default cap on request bodies. The middleware sets the same value
                // again per request on the upload and socket paths.
                options.Limits.MaxRequestBodySize = 60428800;  // 60MB In bytes
            });

            // These limits apply only when a body is read as a form. The multipart body cap is set
            // lower than the Kestrel body cap above.
            services.Configure<FormOptions>(options =>
            {
                options.ValueLengthLimit = int.MaxValue;
                options.MultipartBodyLengthLimit = 52428800;  // In bytes = 50Mb
                options.MultipartHeadersLengthLimit = int.MaxValue;
            });

        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        [Obsolete]
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // Development shows full exception pages; any other environment reroutes failures to
            // /Error and sends HSTS headers.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseExceptionHandler("/Error");
                app.UseHsts();
            }

            // HTTP requests are redirected to HTTPS before any of the handlers below see them.
            app.UseHttpsRedirection();
            app.UseStaticFiles();

            // Routing must come before authorization and endpoints so that the matched endpoint is
            // known when they run.
            app.UseRouting();

            app.UseAuthorization();
            
            // Requests that match a Razor page end here; all others fall through to the middleware
            // registered below.
            app.UseEndpoints(endpoints => { endpoints.MapRazorPages(); });

            // Keep-alive pings every 90 seconds hold idle worker sockets open; the 4 KB buffer
            // sizes each receive.
            var webSocketOptions = new WebSocketOptions
            {
                KeepAliveInterval = TimeSpan.FromSeconds(90),
                ReceiveBufferSize = 4 * 1024
            };

            // Must be registered before the path middleware so that IsWebSocketRequest and
            // AcceptWebSocketAsync work on /ws.
            app.UseWebSockets(webSocketOptions);

            // Dispatches on the exact request path. Any path not listed goes on to the next
            // component.
            app.Use(async (context, next) =>
            {
                if (context.Request.Path == "/api/GARNODEXInvokeEndPoint" || context.Request.Path == "/ws")
                {
                    // The body size limit has to be raised before anything reads the body, which
                    // is why this runs first in the middleware.
                    context.Features.Get<IHttpMaxRequestBodySizeFeature>().MaxRequestBodySize = 60428800; // 60MB
                }

                if (context.Request.Path == "/ws")
                {
                    if (context.WebSockets.IsWebSocketRequest)

                    {
                        // The lock ensures the banner prints once, even when several workers
                        // connect at the same moment.
                        lock (_bannerlock)
                        {
                            if (FirstClientConnected == false)
                            {
                                Console.WriteLine();
                                Console.WriteLine("Jalnera MyCloud Connection Multiplexer");
                                Console.WriteLine("-------------------------------------\n");
                                FirstClientConnected = true;
                            }
                        }

                        GARNODEXConnsTelUpdateAgg.Numconnects++;
                        // Awaiting keeps this HTTP request open for the whole lifetime of the
                        // worker's socket.
                        await ProcessIncomingWebSocket(context);
                    }

                    else
                    {
                        // A plain HTTP request to /ws is rejected with 400 and gets no other body.
                        context.Response.StatusCode = 400;
                    }

                }
                else if (context.Request.Path == "/api/GARNODEXInvokeEndPoint")
                {
                    // The counter is atomic so that concurrent invokes are counted correctly; the
                    // peak below is compared after this increment.
                    Interlocked.Increment(ref NumRequestsInFlight);

                    if (PeakInFlight < NumRequestsInFlight)
                    {
                        PeakInFlight = NumRequestsInFlight;
                    }

                    // Local wall-clock timing. The timing lines after the try run only when
                    // SendWorkToClients returns without throwing.
                    var start = DateTime.Now;
                    GARNODEXConnsTelUpdateAgg.Numworkrequests++;
                    try
                    {
                        await SendWorkToClients(context);
                    }
                    finally
                    {
                        // Runs even if the relay throws, so the in-flight count does not drift
                        // upward.
                        Interlocked.Decrement(ref NumRequestsInFlight);
                    }
                    var end = DateTime.Now;

                    LastRespTm = end - start;

                    if (PeakRespTime < LastRespTm)
                    {
                        PeakRespTime = LastRespTm;
                    }
                }
                else if (context.Request.Path == "/DumpHT")
                {
                    // Returns a plain-text status report of the counters and all connected
                    // workers.
                    await DumpMastConcurrentDictionary(context);
                }


                else if (context.Request.Path == "/api/CancelRequest")
                {
                    // A cancel is sent as an ordinary request whose UniqueIndx holds the CANCELLED
                    // control code and whose CausalityId names the request to stop. The worker is
                    // found by the UniqueIndx in the cancel body instead.
                    GARNODEXConnsTelUpdateAgg.Numworkcancels++;
                    string BodyString = await new StreamReader(context.Request.Body).ReadToEndAsync();
                    var creq = JsonConvert.DeserializeObject<NorveRa.xRequestCancel_S>(BodyString);

                    NorveRa.cExecuteRequest c = new NorveRa.cExecuteRequest();
                    NorveRa.cExecuteResponse cresp = new NorveRa.cExecuteResponse();
                    c.UniqueIndx = TalvaRel.Constants.CANCELLED;
                    c.CausalityId = creq.RequestID;

                    WebSocket webSocket = null;

                    // If the worker is not connected or its socket is not open, nothing is sent
                    // and the response stays empty.
                    if (ClientWSConnections.TryGetValue(creq.UniqueIndx, out xClientInfo? QueueClient))
                    {
                        webSocket = QueueClient.wSoc;

                        if (webSocket.State == WebSocketState.Open)
                        {
                            // The file name is only used for the console label, where
                            // GetFriendlyName reduces it to "Control Message". The cancel is
                            // tracked in flight and waited on like any other request.
                            await PackageAndSendRequestToDestinationClient(context, c, cresp, webSocket, QueueClient, "Control Message.zip");
                        }
                    }

                }
                else if (context.Request.Path == "/clr")
                {
                    // Clears the console and reprints the banner; no response body is written.
                    Console.Clear();
                    Console.WriteLine("Jalnera MyCloud Connection Multiplexer");
                    Console.WriteLine("-------------------------------------\n");
                }

                else if (context.Request.Path == "/api/Alive")
                {
                    GARNODEXConnsTelUpdateAgg.Numaliverequests++;
                    string DataToSend = "OK";
                    // The byte count is taken from the string length, which matches here because
                    // "OK" is single-byte in UTF-8.
                    await context.Response.Body.WriteAsync(Encoding.UTF8.GetBytes(DataToSend).AsMemory(0, DataToSend.Length));
                }

                else
                {
                    // Passes the request on to the next component in the pipeline.
                    await next();
                }
            });
        }

        /// <summary>
        /// Builds the whole report as one string, then writes it in a single call with status 200.
        /// </summary>
        private static async Task DumpMastConcurrentDictionary(HttpContext context)
        {
            context.Response.StatusCode = 200;
            string DumpText = "Requests In Flight: " + NumRequestsInFlight.ToString() + "\n";

            DumpText += "Peak In Flight: " + PeakInFlight.ToString() + "\n";
            DumpText += "Last Response Time: " + LastRespTm.ToString() + "\n";
            DumpText += "Peak Response Time: " + PeakRespTime.ToString() + "\n";

            DumpText += DateTime.Now.ToString() + "\nRecords: " + ClientWSConnections.Count.ToString() + "\n\n";

            var items = new List<xClientInfo>();

            // ToArray takes a snapshot, so connects and disconnects during the dump cannot disturb
            // the loop.
            foreach (var kvp in ClientWSConnections.ToArray())
            {
                items.Add(kvp.Value);
            }

            // Sorting by UniqueID keeps the rows in a stable order between dumps. Each row shows
            // machine and pid, endpoint, in-flight count, state and times.
            foreach (var Client in items.OrderBy(p => p.UniqueID))
            {
                DumpText += UniqueIDAndPid(Client.UniqueID).PadRight(25) + " ";
                DumpText += "REndp" + Client.RemoteEndpoint + "\t";
                DumpText += "Req: ";
                DumpText += Client.RequestsInFlight.Count.ToString() + "; ";
                DumpText += "Connected: " + Client.IsConnected.ToString();
                DumpText += "; Est: " + Client.CreatedTime.ToString();
                DumpText += "; LastReqTime: " + Client.LastRequestTime.ToString() + "\n";
            }

            var DumpBytes = Encoding.UTF8.GetBytes(DumpText);
            await context.Response.Body.WriteAsync(DumpBytes, 0, DumpBytes.Length);

            return;
        }


        /// <summary>
        /// Asks the remote service for a module's binaries, blocking until the post finishes. It
        /// returns 0 only when the post succeeds and the reply's ReqStatus is "OK". It returns -1
        /// on a failed post, an unparsable reply or any other status; Resp is null when the post
        /// fails.
        /// </summary>
        public static int GetBinaries(NorveRa.xRequestBinaries_S BinaryInfo, object? oSecrPrincipal, out NorveRa.xRequestBinaries_R? Resp)
        {
            Resp = null;

            // The request is stamped with UTC time before serialization, so the stamp is part of
            // the JSON that is posted.
            BinaryInfo.xCliTimeStamp = DateTime.UtcNow;
            var jsonObject = JsonConvert.SerializeObject(BinaryInfo);
            var task = PostToServiceAsync(jsonObject, GetBinariesEndpoint);
            var PostResult=task.GetAwaiter().GetResult();

            if(!PostResult.Success)
            {
                return -1;
            }


            Resp = JsonConvert.DeserializeObject<NorveRa.xRequestBinaries_R>(PostResult.ResponseData);

            return Resp?.ReqStatus == "OK" ? 0 : -1;
        }   // GetBinaries

        public static bool IsVirtualClient(string UniqueIndx)
        {
            string Machine = "";
            int Pid = -1;

            UniqueIDAndPid(UniqueIndx, ref Machine, ref Pid);

            if (Pid == 0)
            {
                return true;
            }

            return false;

        }   // IsVirtualClient




        /// <summary>
        /// Answers a liveness check that arrives as "uniqueIndx|module|number". It sends the number
        /// back to that worker as the Context of a CONNECTIONALIVECODEVERIFICATION request. As
        /// async void, the caller cannot await it or see its exceptions.
        /// </summary>
        public static async void CheckAndPingAliveAsync(string receivedMessage)


        {
            // Split the received message by the delimiter
            string[] parts = receivedMessage.Split('|');

            // Any other number of fields is rejected with a console message, and nothing is sent.
            if (parts.Length == 3)
            {
                string uniqueIndx = parts[0];
                string moduleName = parts[1];
                bool success = long.TryParse(parts[2], out long num);

                if (success)
                {
                    // Unknown workers and closed sockets are skipped silently.
                    if (!ClientWSConnections.TryGetValue(uniqueIndx, out xClientInfo? QueueClient))
                    {
                        return; // Ignore the alive ping, the client wont be looking for a response on this one
                    }

                    var webSocket = QueueClient.wSoc;

                    if (webSocket.State != WebSocketState.Open)
                    {
                        return;
                    }

                    var req = new NorveRa.cExecuteRequest();

                    req.UniqueIndx = TalvaRel.Constants.CONNECTIONALIVECODEVERIFICATION;
                    req.Context = num.ToString();

                    var Conv = JsonConvert.SerializeObject(req);
                    var DataToSend = Encoding.UTF8.GetBytes(Conv);
                    var DataToSegm = new ArraySegment<byte>(DataToSend);

                    // Shares the worker's SendLock with the chunked request sender, so this frame
                    // cannot land between the frames of another message.
                    await QueueClient.SendLock.WaitAsync();

                    try
                    {
                        // The message is small enough to go as one frame, so end-of-message is set
                        // at once.
                        await webSocket.SendAsync(
                                    DataToSegm,
                                    WebSocketMessageType.Binary,
                                    true,                                   // Is complete message or continues
                                    CancellationToken.None
                                   );
                    }
                    catch (Exception e)
                    {
                        Log.Error(DateTime.Now.ToString() + " " + uniqueIndx + " CheckAndPingAliveAsync exception: " + e.Message);
                    }
                    finally
                    {
                        QueueClient.SendLock.Release();
                    }
                }

                else
                {
                    Console.WriteLine("Failed to parse the random code.");
                }
            }

            else
            {
                Console.WriteLine("Received message format is incorrect.");
            }
        }



        /// <summary>
        /// Handles one invoke. It reads the JSON request and finds the target worker, loading the
        /// module zip into the request when asked. It sends the request and waits, then writes
        /// either the worker's answer, a timeout, an error or a simulated answer. Every exception
        /// is turned into a crash response with status 200, so callers learn of failures through
        /// fields in the JSON.
        /// </summary>
        private static async Task SendWorkToClients(HttpContext context)
        {
            string reqString;

            NorveRa.cExecuteRequest req = new();
            NorveRa.cExecuteResponse resp = new();

            try
            {
                try
                {
                    reqString = await new System.IO.StreamReader(context.Request.Body).ReadToEndAsync();
                    // A body of JSON null leaves the empty default request in place rather than
                    // null.
                    req = JsonConvert.DeserializeObject<NorveRa.cExecuteRequest>(reqString) ?? req;

                    WebSocket? webSocket = null;

                    if (ClientWSConnections.TryGetValue(req.UniqueIndx, out xClientInfo? QueueClient))
                    {
                        // Get the zip file here - if its not in the cache
                        // Request it from the GARNODEXSrv and save it to the cache
                        // This assume that that MDS has actually transferred the zips to all the ClientApp caches

                        string FileToSend = Path.Combine(NorveRa.GARNODEXGlobals.gMasterAppCache, req.Module + ".E." + req.Version.ToString() + ".zip");
                        // This can throw when the module path leaves the cache or the binaries
                        // cannot be fetched. The catch below then reports it as a crash.
                        CheckIfNeedToWriteBinarytoCache(req, FileToSend);

                        webSocket = QueueClient.wSoc;

                        if (req.InternalTelContext != null)
                        {
                            // Telemetry markers: the sequence is tagged, and point 3 is stamped at
                            // the moment this multiplexer picks up the request.
                            req.InternalTelContext.Sequence += "<Con:A>";
                            req.InternalTelContext.Point_3 = DateTime.UtcNow;
                        }

                        if (webSocket.State == WebSocketState.Open)
                        {
                            // The CausalityID has no meaning in the GARNODEX - it just passes it through
                            // Send task out to client and also create the request in the inflight requests

                            resp = await PackageAndSendRequestToDestinationClient(context, req, resp, webSocket, QueueClient, FileToSend);
                            
                            // A wait that completed already removed the entry, and a dropped
                            // connection removes it too. So this removal only succeeds after the
                            // ten-minute wait ran out. It answers with 408 only if none of the
                            // worker's output reached the caller.
                            if (QueueClient.RequestsInFlight.TryRemove(context.TraceIdentifier, out var CRIF) && CRIF.ResponseStarted == false)
                            {
                                // We are still waiting for this to be set so its timed out
                                resp = new NorveRa.cExecuteResponse();
                                // The timeout answer is built from scratch so that no partial
                                // worker data leaks into it. EndOfResponse marks it as final.
                                resp.ReturnCode = StatusCodes.Status408RequestTimeout;
                                resp.ChunkNum = 1;
                                resp.ClientTimeStamp = DateTime.UtcNow;
                                resp.ServerTimeStamp = DateTime.UtcNow;
                                resp.Context = req.Context;
                                resp.ExecutionPrivateBytes = 0;
                                resp.ExecutionTime = new TimeSpan(0);
                                resp.TotalProcessorTime = resp.ExecutionTime;
                                resp.UserProcessorTime = resp.ExecutionTime;
                                resp.ExecutionWorkingSet = 0;
                                resp.Output = "Error: Client Timed out";
                                resp.UniqueIndx = req.UniqueIndx;
                                resp.EndOfResponse = true;

                                var ConvToB = JsonConvert.SerializeObject(resp);
                                // ContentLength is set from the UTF-8 byte count, not the
                                // character count, so non-ASCII output is measured correctly.
                                context.Response.ContentLength = Encoding.UTF8.GetByteCount(ConvToB);
                                context.Response.StatusCode = StatusCodes.Status408RequestTimeout;
                                await context.Response.WriteAsync(ConvToB);
                            }
                        }

                        else
                        {
                            GARNODEXConnsTelUpdateAgg.Numerrwebsockwentaway++;
                            // The socket exists but is no longer open. The caller gets an error
                            // record, written by the check further down.
                            PrepErrorResponse(req, resp, "Error: client connection drop", NorveRa.GARNODEXGlobals.CLIENTWENTAWAY);
                        }
                    }
                    else
                    {
                        // IDs with pid 0 never have a socket and are answered locally. Any other
                        // unknown ID is reported as an error.
                        if (IsVirtualClient(req.UniqueIndx))
                        {
                            PrepSimulatedResponseFromVirtualClient(context, req, resp);
                        }
                        else
                        {
                            GARNODEXConnsTelUpdateAgg.Numerrnorecinhashtable++;
                            PrepErrorResponse(req, resp, "Error: No record of client in HT", NorveRa.GARNODEXGlobals.NORECORDOFCLIENT);
                        }
                    }

                    // Written here unless the worker's own chunks already answered; a socket error always is, a timed-out wait's missing answer never
                    if (resp != null && (!context.Response.HasStarted || resp.wsError != WebSocketError.Success))
                    {
                        await context.Response.WriteAsync(JsonConvert.SerializeObject(resp));
                    }
                } // Try
                
                catch (Exception ex)    // Output. Watch out for crashes here
                {
                    // Status stays 200 even here, and the failure travels inside the JSON fields.
                    GARNODEXConnsTelUpdateAgg.NumerrrequestprocessingtoSP++;

                    reqString = "Exception: " + ex.Message;

                    resp.Context = req.Context;
                    resp.ExecutionPrivateBytes = 0;
                    resp.ExecutionTime = new TimeSpan(0);
                    resp.TotalProcessorTime = resp.ExecutionTime;
                    resp.UserProcessorTime = resp.ExecutionTime;
                    resp.ExecutionWorkingSet = 0;
                    resp.Output = "Error: Client Crashed.";
                    resp.ReturnCode = NorveRa.GARNODEXGlobals.CLIENTCRASHED;
                    resp.UniqueIndx = req.UniqueIndx;
                    resp.Exception = ex.Message;
                    resp.EndOfResponse = true;
                    // A WebSocket failure passes its error code on, so the caller can tell a
                    // broken worker socket from other errors.
                    if (ex.Source == "System.Net.WebSockets" && ex is WebSocketException wsEx)
                    {
                        resp.wsError = wsEx.WebSocketErrorCode;	// This tells the client to close the connection to mac because its borked
                    }
                    // Exceptions raised in this assembly, such as the cache checks, are reported
                    // to the caller as a premature close.
                    if (ex.Source == "xMYCep")
                    {
                        resp.wsError = WebSocketError.ConnectionClosedPrematurely; // This tells the client to close the connection to mac because its borked
                    }

                    resp.ClientTimeStamp = DateTime.UtcNow;
                    resp.ServerTimeStamp = DateTime.UtcNow;

                    reqString = JsonConvert.SerializeObject(resp);

                    context.Response.ContentLength = Encoding.UTF8.GetByteCount(reqString);
                    context.Response.StatusCode = StatusCodes.Status200OK;

                    // Change the way this is done now - send a web socket error back so that the other end knows
                    // *IMPORTANT * never send a non zero result code - just package up the notifications in the json object

                    await context.Response.WriteAsync(reqString);   //Write back error
                }   // Catch
                
            }
            finally 
            {
                reqString = null;
                req = null;
                resp = null;
            }
        }   // Send Work to clients

        /// <summary>
        /// Fakes a worker reply for a pid-0 ID. It blocks the thread for a random time and fills
        /// resp with made-up metrics. For example, Msec 1234 gives Output "1.234", ExecutionTime
        /// 1.234 s, TotalProcessorTime 2.234 s, and working set 2500000.
        /// </summary>
        private static void PrepSimulatedResponseFromVirtualClient(HttpContext context, NorveRa.cExecuteRequest req, NorveRa.cExecuteResponse resp)
        {
            string Machine = "";
            int Pid = -1;
            var Start = DateTime.Now;

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("{0} RequestStarted: {2} {1};",
                                         DateTime.Now.ToString("HH:mm:ss"),
                                         context.TraceIdentifier,
                                         UniqueIDAndPid(req.UniqueIndx, ref Machine, ref Pid).PadRight(22)
                                      );

            Console.ResetColor();

            var randS = new Random();

            // NextDouble is in [0, 1), so the sleep lasts from 0 to 1999 ms.
            var Msec = (int)(2000 * randS.NextDouble());
            // Thread.Sleep holds the request thread for the whole delay, rather than yielding it.
            Thread.Sleep(Msec);

            var End = DateTime.Now;

            resp.ClientTimeStamp = Start.ToUniversalTime();

            resp.Context = req.Context;
            resp.ExecutionPrivateBytes = 500000;
            resp.ExecutionTime = new TimeSpan(Msec * TimeSpan.TicksPerMillisecond);

            resp.ExecutionWorkingSet = resp.ExecutionPrivateBytes * 5;

            resp.Output = ((double)Msec / 1000).ToString("##0.000");
            resp.ReturnCode = NorveRa.GARNODEXGlobals.REQUESTSUCCESS;
            resp.ServerTimeStamp = End.ToUniversalTime();
            resp.TotalProcessorTime = resp.ExecutionTime + new TimeSpan(0, 0, 1); // Emulate some double processor action
            resp.GARNODEXConnsTraceId = context.TraceIdentifier;
            resp.UniqueIndx = req.UniqueIndx;
            resp.UserProcessorTime = new TimeSpan(0);
            resp.wsError = WebSocketError.Success;


            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.WriteLine("{0}; ResponseBk: {1} {2}; {3:ss\\.ff}; {4}; {5}",
                               DateTime.Now.ToString("HH:mm:ss"),
                               UniqueIDAndPid(req.UniqueIndx, ref Machine, ref Pid).PadRight(22),
                               context.TraceIdentifier,
                               End - Start,
                               "-1",
                               req.NodeNumRoundtrips.ToString()
                            );

            Console.ResetColor();

        }


        /// <summary>
        /// Fills resp in place with zeroed metrics, the given text and code, and EndOfResponse set.
        /// Timestamps are left as they were.
        /// </summary>
        private static void PrepErrorResponse(NorveRa.cExecuteRequest req, NorveRa.cExecuteResponse resp, string ErrorText, int ErrorCode)
        {
            resp.Context = req.Context;
            resp.ExecutionPrivateBytes = 0;
            resp.ExecutionTime = new TimeSpan(0, 0, 0);
            resp.TotalProcessorTime = resp.ExecutionTime;
            resp.UserProcessorTime = resp.ExecutionTime;
            resp.ExecutionWorkingSet = 0;
            resp.Output = ErrorText;
            resp.ReturnCode = ErrorCode;
            resp.UniqueIndx = req.UniqueIndx;
            resp.EndOfResponse = true;
        }

        private static Dictionary<string, string> exeFriendlyNames = new Dictionary<string, string>();
        private static object _FriendlyNameLock = new object();

        /// <summary>
        /// Takes the file name up to its first dot. For example, "Calc.E.1.5.zip" gives "Calc", so
        /// module names that contain dots are cut short.
        /// </summary>
        private static string GetFriendlyName(string zipFilePath)
        {
            string baseFileName = Path.GetFileName(zipFilePath).Split('.')[0];

            return baseFileName;
        }

        /// <summary>
        /// Reads the version-resource description of a file, or returns null when the file does not
        /// exist.
        /// </summary>
        static string GetFileDescription(string filePath)
        {
            if (File.Exists(filePath))
            {
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(filePath);

                return versionInfo.FileDescription;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Wraps the send-and-wait in start and end console lines that share one color, so the pair
        /// can be matched by eye. The InFlight figure printed is the count taken at start,
        /// including this request. The matching decrement happens in
        /// PrepContextSendAndWaitForResponse.
        /// </summary>
        private static async Task<NorveRa.cExecuteResponse> PackageAndSendRequestToDestinationClient(HttpContext context, NorveRa.cExecuteRequest req, NorveRa.cExecuteResponse resp, WebSocket webSocket, xClientInfo QueueClient, string zipFilePath)
        {
            int tempInFlight = Interlocked.Increment(ref QueueClient.InFlightReqs);

            string MachineName = "";
            int Pid = 0;

            var random = new Random();

            // Used only for the console label.
            string ModuleFriendlyName = GetFriendlyName(zipFilePath);

            var Start = DateTime.Now;

            // Changing background colour with stuff in the display is a bad idea
            var randomColor = GetRandomColor(ref colors, ref random);
            Console.ForegroundColor = randomColor;

            Console.WriteLine("{0} RequestStarted: Module:{3}. Client:{2} Id:{1};",
                                     DateTime.Now.ToString("HH:mm:ss"),
                                     context.TraceIdentifier,
                                     UniqueIDAndPid(QueueClient.UniqueID, ref MachineName, ref Pid).PadRight(10),
                                     ModuleFriendlyName
                                  );

            Console.ResetColor();

            // Returns the response that was placed on the in-flight entry. It is null if nothing
            // set one before the wait ended.
            resp = await PrepContextSendAndWaitForResponse(context, req, resp, webSocket, QueueClient);

            var End = DateTime.Now;

            Console.ForegroundColor = randomColor;

            Console.WriteLine("{0} RequestEnded:   Module:{5}. Client:{1} Id:{2} Time:{3:ss\\.ff} InFlight:{4}",
                                     DateTime.Now.ToString("HH:mm:ss"),
                                     UniqueIDAndPid(QueueClient.UniqueID, ref MachineName, ref Pid).PadRight(10),
                                     context.TraceIdentifier,
                                     End - Start,
                                     tempInFlight.ToString(),
                                     ModuleFriendlyName
                                  );

            Console.ResetColor();

            return resp;
        }

        /// <summary>
        /// Every ConsoleColor value. GetRandomColor picks from these, minus the ones used recently.
        /// </summary>
        public static ConsoleColor[] colors = (ConsoleColor[])Enum.GetValues(typeof(ConsoleColor));
        /// <summary>
        /// Holds the last colors handed out, at most 8, so that overlapping requests tend to get
        /// different colors.
        /// </summary>
        private static Queue<ConsoleColor> recentColors = new Queue<ConsoleColor>();
        private static readonly object _bannerlock = new object();
        private static readonly object randomLock = new object();
        private static readonly object recentColorsLock = new object();

        /// <summary>
        /// Picks a color not among the recent ones and records it. The filter and the enqueue take
        /// the lock in separate steps, so two concurrent callers may still get the same color.
        /// </summary>
        private static ConsoleColor GetRandomColor(ref ConsoleColor[] colors, ref Random random)
        {
            // Use a lock to synchronize access to the recentColors queue
            ConsoleColor[] availableColors;

            lock (recentColorsLock)
            {
                // Filter the available colors to exclude recently used ones
                availableColors = colors.Except(recentColors).ToArray();

                // If no colors are available after filtering, reset the queue
                if (availableColors.Length == 0)
                {
                    // When every color is recent, the full set is used again instead of failing.
                    availableColors = colors;
                }
            }

            // Randomly select a color from the available options
            ConsoleColor selectedColor;
            lock (randomLock)
            {
                // The Random passed in is used under a lock, because Random is not safe for
                // concurrent use.
                selectedColor = availableColors[random.Next(availableColors.Length)];
            }

            lock (recentColorsLock)
            {
                // Add the selected color to the queue, removing the oldest color if necessary
                recentColors.Enqueue(selectedColor);

                // Trims the queue back to its 8 newest colors.
                while (recentColors.Count > 8)
                {
                    recentColors.TryDequeue(out _);
                }
            }

            return selectedColor;
        }


        /// <summary>
        /// Registers the request in the worker's RequestsInFlight under the HTTP TraceIdentifier.
        /// It serializes the request and sends it in SENDBUFFERCHUNKSIZE frames, then blocks on the
        /// entry's SyncWork for up to 600000 ms (ten minutes). The result is read from the local
        /// InFlightContext, so a reply placed on the entry is returned even if another path removed
        /// the entry first.
        /// </summary>
        private static async Task<NorveRa.cExecuteResponse> PrepContextSendAndWaitForResponse(HttpContext context, NorveRa.cExecuteRequest req, NorveRa.cExecuteResponse resp, WebSocket webSocket, xClientInfo QueueClient)
        {
            InFlightContext InFlightContext = new InFlightContext();

            InFlightContext.CurrentContext = req.Context;
            InFlightContext.Req = req;
            InFlightContext.httpContext = context;

            // Registration comes before sending, so an entry already exists for a fast reply or a
            // connection drop to find.
            QueueClient.RequestsInFlight.TryAdd(context.TraceIdentifier, InFlightContext);
            QueueClient.LastRequestTime = DateTime.Now;

            // The trace ID travels with the request and identifies the in-flight entry it belongs
            // to.
            req.GARNODEXConnsTraceId = context.TraceIdentifier;

            if (req.InternalTelContext != null)
            {
                req.InternalTelContext.Point_4 = DateTime.UtcNow;
            }

            var Conv = JsonConvert.SerializeObject(req);
            var SendBuf = Encoding.UTF8.GetBytes(Conv);

            int indx = 0;
            int BytesRemaining = SendBuf.Length;
            // Kept for logging, because the HttpContext may be disposed by the time the wait
            // fails.
            string TraceIDBackup = context.TraceIdentifier;

            // One message at a time on the worker's socket, or the frames of two requests interleave
            await QueueClient.SendLock.WaitAsync();

            try
            {
                while (BytesRemaining > 0)
                {
                    ArraySegment<byte> SegmToSend;
                    int BytesToSend;
                    bool Eom = false;

                    // Full chunks go out without end-of-message; a final chunk shorter than the
                    // chunk size closes the message.
                    if (BytesRemaining >= SENDBUFFERCHUNKSIZE)
                    {
                        BytesToSend = SENDBUFFERCHUNKSIZE;
                    }

                    else
                    {
                        BytesToSend = BytesRemaining;
                        Eom = true;
                    }

                    SegmToSend = new ArraySegment<byte>(SendBuf, indx, BytesToSend);
                    indx += BytesToSend;
                    BytesRemaining -= BytesToSend;

                    // Service handler is notified here
                    await webSocket.SendAsync(SegmToSend, WebSocketMessageType.Binary, Eom, CancellationToken.None);
                }
            }
            finally
            {
                QueueClient.SendLock.Release();
            }

            try
            {

                // The entry may already be gone, for example if HandleConnectionCloseFromProcessor
                // drained it while the frames were being sent.
                if (QueueClient.RequestsInFlight.TryGetValue(context.TraceIdentifier, out var icxt) == true)
                {
                    if (icxt?.SyncWork != null)
                    {
                        bool check = false;
                        try
                        {
                            // WaitOne blocks this thread. It returns true when signalled and false
                            // after ten minutes.
                            check = icxt.SyncWork.WaitOne(600000);
                        }
                        catch (Exception oErr)
                        {
                            Log.Error(DateTime.Now.ToString() + " " + TraceIDBackup + " PrepContextSendAndWaitForResponse exception: " + oErr.Message);
                        }
                        finally
                        {
                            // A wait that ran out leaves the entry for the caller's timeout answer
                            if (check)
                            {
                                // After a signal, the entry is removed here. SendWorkToClients
                                // then sees no entry and writes no timeout.
                                QueueClient.RequestsInFlight.TryRemove(context.TraceIdentifier, out _);
                            }
                        }
                    }
                    else
                    {
                        Log.Error("Not found: maybe already processed or removed");
                    }
                }
                else
                {
                    Log.Error("Not found: maybe already processed or removed");
                }

            }
            catch (ObjectDisposedException)
            {
                // Raised when the context is disposed during the wait. It is only logged, and the
                // method still returns whatever Resp holds.
                Log.Error(DateTime.Now.ToString() + " " + TraceIDBackup + " PrepContextSendAndWaitForResponse HttpCOntext Disposed" );
            }
            catch (Exception cole)
            {
                Log.Error(DateTime.Now.ToString() + " " + TraceIDBackup + " PrepContextSendAndWaitForResponse exception: " + cole.Message);
            }

            // Pairs with the increment made in PackageAndSendRequestToDestinationClient.
            Interlocked.Decrement(ref QueueClient.InFlightReqs);
            resp = InFlightContext.Resp;

            return resp;
        }




    public static string UniqueIDAndPid(string UniqueID, ref string Machine, ref int Pid)
        {
            try
            {
                var stemp = UniqueID.Split("://");
                var RightTEMP = stemp[1].Split(">");
                Machine = stemp[0];
                Pid = Convert.ToInt32(RightTEMP[0]);
                return stemp[0] + "://" + RightTEMP[0];
            }

            catch
            {
                Machine = "";
                Pid = -1;
                return "";
            }

        }




        public static string UniqueIDAndPid(string UniqueID)
        {
            try
            {
                var stemp = UniqueID.Split("://");
                var RightTEMP = stemp[1].Split(">");
                return stemp[0] + "://" + RightTEMP[0];
            }

            catch
            {
                return "";
            }
        }




        /// <summary>
        /// Only acts when the request asks for binaries. A cached zip is read into req.Binaries.
        /// Otherwise the zip is fetched with GetBinaries and written to the cache. Any failure
        /// throws, and SendWorkToClients turns that into a crash response.
        /// </summary>
        private static void CheckIfNeedToWriteBinarytoCache(NorveRa.cExecuteRequest req, string FileToSend)
        {
            // This is a test facility only so if the file doesnt exist its an error
            // Used for testing on machines where there is no SPCLOUD presence
            // PopulateBinaries will happen server-side in production with a request to SPCLOUD to get the data (if it doesnt already exist)

            if (req.PopulateBinaries)
            {
                // The full path must resolve to a file directly in the master cache. A module name
                // with separators or ".." changes the directory and is rejected before any file
                // access.
                if (Path.GetDirectoryName(Path.GetFullPath(FileToSend)) != NorveRa.GARNODEXGlobals.gMasterAppCache)
                {
                    throw new Exception("Module is not a file name in " + NorveRa.GARNODEXGlobals.gCacheDir);
                }

                if (System.IO.File.Exists(FileToSend))
                {
                    using FileStream fileStream = new FileStream(FileToSend, FileMode.Open, FileAccess.Read);
                    using BinaryReader binaryReader = new BinaryReader(fileStream);
                    var Leng = new FileInfo(FileToSend).Length;

                    // The whole file is loaded into memory, with its length cast to int.
                    req.Binaries = binaryReader.ReadBytes((int)Leng);
                }

                else
                {
                    // We actually just call back to the GARNODEXSrv here and see if the file exists there
                    // We have to make sure that the MDS has distributed the files though
                    // if it does we cache it (on the MYCEE machine)
                    // Otherwise its an error


                    NorveRa.xRequestBinaries_S BinaryInfo = new NorveRa.xRequestBinaries_S();
                    NorveRa.xRequestBinaries_R Resp = new NorveRa.xRequestBinaries_R();

                    // Requests the same Module.E.Version.zip name that the cache path was built
                    // from.
                    BinaryInfo.AppBinariesNeeded = req.Module + ".E." + req.Version.ToString() + ".zip";

                    GARNODEXConnsTelUpdateAgg.Numbinaryrequests++;

                    int Ret = GetBinaries(BinaryInfo, "Some Secr", out Resp);
                    
                    // On success the bytes go into the request and are also saved to the cache, so
                    // later calls read the local copy.
                    if (Ret == 0)
                    {
                        req.Binaries = Resp.Binaries;

                        using FileStream fileStream = System.IO.File.Create(FileToSend);
                        BinaryWriter writer = new BinaryWriter(fileStream);
                        writer.Write(Resp.Binaries);

                        fileStream.Close();
                    }
                    else
                    {
                        throw new Exception("MYCS doesnt have file");
                    }
                }
            }   // Check if we need to write the binary across

        }


        /// <summary>
        /// Accepts a worker socket and validates the worker's headers. The worker is then
        /// registered in ClientWSConnections, replacing any earlier entry with the same ID. The
        /// request stays in Receive until the socket ends. WebSocket failures release any requests
        /// still waiting on that worker.
        /// </summary>
        public async Task ProcessIncomingWebSocket(HttpContext context)
        {
            string UniqueIndx = null;

            int MycID = 0;

            try
            {
                WebSocket webSocket = await context.WebSockets.AcceptWebSocketAsync();

                // Without the ID header, the socket is closed with PolicyViolation and never
                // registered.
                if (context.Request.Headers.ContainsKey("GARNODEXUniqueID") == false)
                {
                    await webSocket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "Not for me", CancellationToken.None);
                    return;
                }

                UniqueIndx = (string)context.Request.Headers["GARNODEXUniqueID"];
                // A missing MYCID header casts to null and converts to 0. A non-numeric value
                // throws and ends up in the catch below.
                MycID = Convert.ToInt32(((string)context.Request.Headers["MYCID"]));

                System.Net.IPAddress IP = context.Connection.RemoteIpAddress;
                int  port = context.Connection.RemotePort;
                string xEP = IP.ToString() + ":" + port.ToString();

                NorveRa.xValidateID_S xValID = new NorveRa.xValidateID_S();
                xValID.UniqueID = UniqueIndx;
                xValID.ID = MycID;
                xValID.PID = Environment.ProcessId;
                xValID.RemoteEndpoint = xEP;


                // Only a result of 0 registers the worker; any other result ends the method
                // without adding it.
                int Ret = ValidateIndx(xValID, "Some security Principal", out NorveRa.xValidateID_R xValidateIDr);

                if (Ret == 0)
                {
                    var QueueClient = new xClientInfo();


                    QueueClient.UniqueID = UniqueIndx;
                    QueueClient.wSoc = webSocket;
                    QueueClient.RemoteEndpoint = xEP;
                    QueueClient.IsConnected = true;
                    QueueClient.Footer = "************************************************";

                    // A reconnect with a known ID drops the old entry, so invokes from now on go
                    // to the new socket.
                    if (ClientWSConnections.TryGetValue(UniqueIndx, out var CD) && CD != null)
                    {
                        ClientWSConnections.TryRemove(UniqueIndx, out _);

                        if (DetailedOutput)
                        {
                            Console.WriteLine("{0}; Adding Conn: {1}",
                                             DateTime.Now.ToString("HH:mm:ss"),
                                             UniqueIDAndPid(UniqueIndx).PadRight(22)
                                              );
                        }
                    }
                    else if (ShowConnectionMessages)
                    {
                        Console.ForegroundColor = ConsoleColor.Cyan;

                        Console.WriteLine("{0} Connect: {1}",
                                         DateTime.Now.ToString("HH:mm:ss"),
                                         UniqueIDAndPid(UniqueIndx).PadRight(22)
                                        );


                        Console.ResetColor();
                    }

                    // Entries are keyed by the full unique ID header, which is also the key
                    // invokes and cancels look up.
                    ClientWSConnections.TryAdd(UniqueIndx, QueueClient);

                    // Runs until the receive loop ends, keeping the socket's HTTP request alive.
                    await Task.WhenAll(Receive(webSocket));
                }
            }

            catch (Exception ex)
            {
                if (DetailedOutput && ShowConnectionMessages)
                {
                    Console.ForegroundColor = ConsoleColor.DarkYellow;

                    // Only the first 35 characters of the exception message are printed.
                    Console.WriteLine("{0}; {1}; Exception: " + ex.Message.Substring(0, Math.Min(35, ex.Message.Length)) + " ",
                                                          DateTime.Now.ToString("HH:mm:ss"),
                                                          UniqueIDAndPid(UniqueIndx).PadRight(22)
                                        );

                    Console.ResetColor();
                }

                // Only WebSocket-sourced failures drain the worker's pending requests. Other
                // exceptions are only counted.
                if (ex.Source == "System.Net.WebSockets")
                {
                    HandleConnectionCloseFromProcessor(UniqueIndx,context, ex);
                }

                GARNODEXConnsTelUpdateAgg.NumerrconnsclosedfromSP++;
            }
        }

        /// <summary>
        /// Completes every request still waiting on this worker. Each entry is removed, given one
        /// crash response carrying its own Context, and its SyncWork is set. Each waiting
        /// PrepContextSendAndWaitForResponse then wakes and returns that response.
        /// </summary>
        private static void HandleConnectionCloseFromProcessor(string UniqueIndx, HttpContext ctx, Exception e)
        {
            // Causes:
            //
            // 1. Crashed
            // Send error packets down all the connections in flight on this conn - change them to nonresponding
            // Send websock err back 

            var wE = e as WebSocketException;

            NorveRa.cExecuteResponse resp = new();

            resp.UniqueIndx = UniqueIndx;
            resp.ClientTimeStamp = DateTime.UtcNow;
            resp.Exception = e.Message;
            resp.ExecutionPrivateBytes = 0;
            resp.ExecutionTime = new TimeSpan(0);
            resp.ExecutionWorkingSet = 0;
            resp.Output = "Error: Client Crashed";
            resp.ReturnCode = NorveRa.GARNODEXGlobals.CLIENTCRASHED;
            resp.ServerTimeStamp = DateTime.UtcNow;
            resp.TotalProcessorTime = new TimeSpan(0);
            resp.UserProcessorTime = resp.TotalProcessorTime;
            // Falls back to Faulted when the exception is not a WebSocketException.
            resp.wsError = wE?.WebSocketErrorCode ?? WebSocketError.Faulted;


            ClientWSConnections.TryGetValue(resp.UniqueIndx, out xClientInfo? xClient);

            if(xClient is not null)
            {
                // The keys are copied first so that removals during the loop are safe. An entry
                // already taken by its waiter fails TryRemove and is skipped.
                foreach(var key in xClient.RequestsInFlight.Keys.ToList())  // Get a list of requests for this client atm
                {
                    var removed = xClient.RequestsInFlight.TryRemove(key, out var currentInFlightReq);

                    if(removed && currentInFlightReq is not null)
                    {
                        try
                        { 
                            currentInFlightReq.Resp = resp;
                            currentInFlightReq.Resp.Context = currentInFlightReq.CurrentContext;
                            currentInFlightReq.SyncWork?.Set();
                        }
                        catch(Exception ex)
                        {
                            Log.Warning($"Failed to complete request {key}: {ex}");
                        }
                    }
                }

            }

            // Only a premature close counts as a disconnect to print and report.
            if (wE is not null && wE.WebSocketErrorCode == WebSocketError.ConnectionClosedPrematurely)
            {
                if (ShowConnectionMessages)
                {
                    Console.ForegroundColor = ConsoleColor.DarkCyan;

                    Console.WriteLine("{0} Disconnect: {1}",
                                     DateTime.Now.ToString("HH:mm:ss"),
                                     UniqueIDAndPid(UniqueIndx).PadRight(22)
                                      );

                    Console.ResetColor();
                }

                // The worker is still in the table at this point. For example, 5 entries report 4
                // remaining connections.
                int Conns = ClientWSConnections.Count;

                List<string> DroppedConns=[resp.UniqueIndx];

                // The report runs in the background and is not awaited, so its failures do not
                // reach this handler.
                Task.Run(() => ReportDroppedConns(DroppedConns,Conns-DroppedConns.Count));
            }
        }
        /// <summary>
        /// Sends a fixed test request carrying 64000 zero bytes to one worker. Nothing is sent
        /// unless the socket is open.
        /// </summary>
        public static async Task SendSampleReqToPC(WebSocket webSocket, string UniqueIndx)
        {
            byte[] B = new byte[64000];

            // n.b. the return code is always 0 in practise and any error codes are packaged up in the object
            NorveRa.cExecuteRequest req = new();

            req.Hints = NorveRa.ExecutionHints.None;
            req.InputParms = new string[] { "Two", "Params" };
            req.Module = "SampleMod";
            req.SecrPrincipal = "Some Security Principal";
            req.ServerTimeStamp = DateTime.UtcNow;
            req.UniqueIndx = UniqueIndx;
            req.Version = 1.1f;
            // Newtonsoft writes byte arrays as base64, so these bytes alone add 85336 characters
            // to the JSON.
            req.Binaries = B;

            var Conv = JsonConvert.SerializeObject(req);
            var SendBuf = Encoding.UTF8.GetBytes(Conv);

            int indx = 0;
            int BytesRemaining = SendBuf.Length;

            if (webSocket.State == WebSocketState.Open)
            {
                while (BytesRemaining > 0)
                {
                    ArraySegment<byte> SegmToSend;
                    int BytesToSend;
                    bool Eom = false;

                    // Frames here are at most 1460 bytes. For example, a 3000-byte payload goes
                    // out as 1460, 1460 and 80 bytes, with end-of-message on the last frame.
                    if (BytesRemaining >= 1460)
                    {
                        BytesToSend = 1460;
                    }

                    else
                    {
                        BytesToSend = BytesRemaining;
                        Eom = true;
                    }

                    SegmToSend = new ArraySegment<byte>(SendBuf, indx, BytesToSend);

                    indx += BytesToSend;
                    BytesRemaining -= BytesToSend;

                    await webSocket.SendAsync(SegmToSend, WebSocketMessageType.Binary, Eom, CancellationToken.None);
                }
            }
        }

    }  // class startup
}       // namespace xMYCep
