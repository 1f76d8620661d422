/*
 * Keeps the connection multiplexer's shared static state (the workers keyed by unique ID, the
 * in-flight counters, the config key and the gateway endpoint URLs) and makes its HTTP calls to
 * the gateway. Init must run before ValidateIndx or ReportDroppedConns, because it builds the
 * endpoint URLs from the global gateway domain and port, and they are empty strings until then.
 * Receive runs one read loop per worker socket. It joins frames into whole messages, hands text
 * pings to Startup, and writes each binary response chunk straight to the HTTP response of the
 * request whose trace ID it carries. On the last chunk it releases that request's SyncWork. Every
 * gateway post goes through PostToServiceAsync, which turns exceptions into a failed result.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using NorveRa;
using Serilog;
using static NorveRa.GARNODEXGlobals;

namespace xMYCep
{
    /// <summary>
    /// The runtime state of GARNODEXConns: the connected workers, the in-flight counters and the
    /// calls to the gateway (GARNODEXSrv).
    /// </summary>
    public class xMYCep
    {
        /// <summary>
        /// Init sets this, and ReportDroppedConns sends it with each dropped-connection report.
        /// </summary>
        public static string? configKey;
        /// <summary>
        /// Init overwrites both DetailedOutput and ShowConnectionMessages with the same value, so
        /// the initial true holds only before Init runs.
        /// </summary>
        public static bool DetailedOutput = true;
        public static bool ShowConnectionMessages = true;
        public static bool FirstClientConnected = false;

        public static int NumRequestsInFlight = 0;
        public static int PeakInFlight = 0;
        public static TimeSpan LastRespTm = TimeSpan.Zero;
        public static TimeSpan PeakRespTime = TimeSpan.Zero;
        public static GARNODEXConnsTelUpdate GARNODEXConnsTelUpdateAgg = new GARNODEXConnsTelUpdate();

        // Connected workers by their GARNODEXUniqueID
        public static ConcurrentDictionary<string, xClientInfo> ClientWSConnections = new ConcurrentDictionary<string, xClientInfo>();

        /// <summary>
        /// These stay empty until Init builds them from the gateway domain and port.
        /// </summary>
        public static string GetBinariesEndpoint = "";
        public static string ValidateIndxEndpoint = "";
        public static string DroppedConnEndpoint = "";

        /// <summary>
        /// One shared client serves every gateway post.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// Holds one worker connection. Receive's finally clears IsConnected, but the entry stays
        /// in ClientWSConnections.
        /// </summary>
        public class xClientInfo
        {
            public string UniqueID { get; set; }
            public WebSocket wSoc { get; set; }
            public string RemoteEndpoint { get; set; }
            public bool IsConnected { get; set; }
            public string Footer { get; set; }
            // In-flight requests by the caller's HttpContext.TraceIdentifier
            public ConcurrentDictionary<string, InFlightContext> RequestsInFlight { get; } = new ConcurrentDictionary<string, InFlightContext>();
            public DateTime CreatedTime { get; set; } = DateTime.Now;
            public DateTime LastRequestTime { get; set; }
            public int InFlightReqs;
            // Held while one message is sent on wSoc
            public SemaphoreSlim SendLock { get; } = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// Holds one caller's request waiting on a worker. Receive writes the worker's chunks to
        /// httpContext.Response, then sets Resp and SyncWork when the chunk marked EndOfResponse
        /// arrives.
        /// </summary>
        public class InFlightContext
        {
            public string? CurrentContext { get; set; }
            public cExecuteRequest Req { get; set; }
            public HttpContext httpContext { get; set; }
            public cExecuteResponse? Resp { get; set; }
            // Set when the last chunk (or an error) has come back for this request
            public ManualResetEvent SyncWork { get; } = new ManualResetEvent(false);
            /// <summary>
            /// Receive sets this just before it writes the first chunk, so it marks that the
            /// caller's response body has begun.
            /// </summary>
            public bool ResponseStarted { get; set; }
        }

        public static void SetupLogging()
        {
            // Until this runs, Serilog's default Log.Logger discards events, so Log calls made
            // earlier are not written to the file.
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File("GARNODEXConns.log")
                .CreateLogger();
        }

        public static void Init(bool detailedOutput, string? ConfigKey)
        {
            DetailedOutput = detailedOutput;
            ShowConnectionMessages = detailedOutput;
            configKey = ConfigKey;

            // The cache folder sits under the current working directory. CreateDirectory does
            // nothing if the folder already exists.
            gMasterAppCache = Path.Combine(Directory.GetCurrentDirectory(), gCacheDir);
            Directory.CreateDirectory(gMasterAppCache);

            string Gateway(string url) => "https://" + gGARNODEXGatewayDomain + ":" + gGARNODEXGatewayPort + new Uri(url).AbsolutePath;

            GetBinariesEndpoint = Gateway(xRequestBinaries);
            ValidateIndxEndpoint = Gateway(xValidateIndx);
            DroppedConnEndpoint = Gateway(xDroppedConn);
        }

        /// <summary>
        /// Posts the JSON to the gateway. Success is false on a non-success status or no answer.
        /// </summary>
        public static async Task<(bool Success, string? ResponseData)> PostToServiceAsync(string json, string url)
        {
            try
            {
                using var response = await httpClient.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
                // The body is read even when the status is not a success, so a caller gets the
                // gateway's text alongside Success false.
                return (response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
            }
            catch (Exception ex)
            {
                Log.Error(DateTime.Now.ToString() + " PostToServiceAsync " + url + " exception: " + ex.Message);
                return (false, null);
            }
        }

        /// <summary>
        /// Blocks the calling thread on the async post. The result is 0 only when the post succeeds
        /// and ReqStatus is "OK"; otherwise it is -1. Resp stays null if the post fails, but holds
        /// the parsed answer when the status is not OK.
        /// </summary>
        public static int ValidateIndx(xValidateID_S ValidateInfo, object? oSecrPrincipal, out xValidateID_R? Resp)
        {
            Resp = null;

            ValidateInfo.xCliTimeStamp = DateTime.UtcNow;
            var PostResult = PostToServiceAsync(JsonConvert.SerializeObject(ValidateInfo), ValidateIndxEndpoint).GetAwaiter().GetResult();

            if (!PostResult.Success)
            {
                return -1;
            }

            Resp = JsonConvert.DeserializeObject<xValidateID_R>(PostResult.ResponseData);

            return Resp?.ReqStatus == "OK" ? 0 : -1;
        }

        /// <summary>
        /// Reads one worker's socket until it closes. Text is the alive ping; Binary is a chunk of
        /// a cExecuteResponse, streamed to the caller whose request it answers.
        /// </summary>
        public static async Task Receive(WebSocket webSocket)
        {
            // The lookup compares socket references. First throws if the socket is not registered,
            // so the caller must add the worker to ClientWSConnections before calling Receive.
            var client = ClientWSConnections.Values.First(c => c.wSoc == webSocket);
            var buffer = new byte[4 * 1024];

            try
            {
                while (webSocket.State == WebSocketState.Open)
                {
                    // A fresh stream per message joins its frames; for example, a 10 KB message
                    // arrives as three reads of at most 4096 bytes.
                    using var message = new MemoryStream();
                    WebSocketReceiveResult result;

                    do
                    {
                        result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        message.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // The peer's close is answered with our own close, and the loop ends.
                        await webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        break;
                    }

                    var Data = message.ToArray();

                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        // Text messages are alive pings and are never matched to a request.
                        Startup.CheckAndPingAliveAsync(Encoding.UTF8.GetString(Data));
                        continue;
                    }

                    // The message is parsed only to read its trace ID and end flag. The raw bytes,
                    // not a re-serialized object, are what reach the caller.
                    var resp = JsonConvert.DeserializeObject<cExecuteResponse>(Encoding.UTF8.GetString(Data));

                    // A chunk that does not parse, has no trace ID, or has an ID no request is
                    // waiting on is logged and dropped, and the loop goes on.
                    if (resp?.GARNODEXConnsTraceId == null || !client.RequestsInFlight.TryGetValue(resp.GARNODEXConnsTraceId, out var InFlight))
                    {
                        Log.Warning("Response for no request in flight from " + client.UniqueID);
                        continue;
                    }

                    InFlight.ResponseStarted = true;
                    await InFlight.httpContext.Response.Body.WriteAsync(Data);
                    // The flush after each write pushes every chunk to the caller as it arrives.
                    await InFlight.httpContext.Response.Body.FlushAsync();

                    if (resp.EndOfResponse)
                    {
                        // Only the last chunk stores Resp and wakes the waiting request. The entry
                        // is not removed from RequestsInFlight here.
                        InFlight.Resp = resp;
                        InFlight.SyncWork.Set();
                    }
                }
            }
            finally
            {
                // Runs however the loop ends: a close, a socket error, or an exception while
                // writing to a caller's response. An exception from any one caller therefore ends
                // the read loop for the whole worker.
                client.IsConnected = false;
            }
        }

        public static async Task ReportDroppedConns(List<string> DroppedConns, int ActiveConns)
        {
            var Dropped = new xDroppedConns_S();

            Dropped.DroppedConnections = DroppedConns;
            Dropped.ActiveConnections = ActiveConns;
            Dropped.configKey = configKey;
            Dropped.xCliTimeStamp = DateTime.UtcNow;

            // The post result is not checked; a failure is only logged inside PostToServiceAsync.
            await PostToServiceAsync(JsonConvert.SerializeObject(Dropped), DroppedConnEndpoint);
        }
    }
}
