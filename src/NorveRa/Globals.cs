using System.Net.NetworkInformation;
using System.Net.WebSockets;
using Serilog;
using System.Security.Principal;
using System.Text.Json.Serialization;

namespace NorveRa
{    
    // .............................................................................
    // --- top of connection handling
    //
    public class GARNODEXGlobals
    {
        /// <summary>
        /// Mutable and shared by the whole process; it starts as an empty string, so code that
        /// reads it before anything assigns it gets "" rather than null.
        /// </summary>
        public static String gMasterAppCache = "";
        /// <summary>
        /// A const, so its text is copied into each calling assembly at compile time; a change here
        /// reaches those callers only after they are rebuilt. It is a bare relative name with no
        /// path separator.
        /// </summary>
        public const string gCacheDir = "AppCache";
        //
        #region ------------------ REST: APIs -----------------------
        // 
        public const int CLIENTWENTAWAY = -1010;
        /// <summary>
        /// The client-status codes are -1010, -1011 and -1012, well away from the service codes -1
        /// to -6 below, so one int field can hold a code from either family without two meanings
        /// sharing a value. Success is 0 and every failure code in this class is negative.
        /// </summary>
        public const int NORECORDOFCLIENT = -1011;
        public const int CLIENTCRASHED = -1012;
        /// <summary>
        /// A count rather than a return code, though it sits among them; being positive, it can
        /// never be read as one of the negative failure codes.
        /// </summary>
        public const int MAXMULTICALL = 2000;
        public const int REQUESTSUCCESS = 0;
        /// <summary>
        /// A file name with no directory part, so any path built from it needs the folder supplied
        /// separately.
        /// </summary>
        public const string gClientExeName = "GARNODEXClient.exe";
        /// <summary>
        /// Unlike the constants around it this is a static field, so it can be changed at run time
        /// and every reader in the process sees the new value; the unit is whatever its users
        /// apply.
        /// </summary>
        public static int gRequestTimeout = 180000;
        //
        public static long gRequestsReceived = 0;
        /// <summary>
        /// These counters are plain static longs with no locking. A bare ++ from several threads at
        /// once can lose counts, so code that needs exact totals under concurrency has to use
        /// Interlocked.Increment and Interlocked.Read.
        /// </summary>
        public static long gRequestsAccepted = 0;
        public static long gRequestErrors = 0;
        public static long gRequestRetries = 0;
        public static long gRequestRetryFail = 0;
        //
        #region URLs
        //
        public const string sClientReg = "https://functions.example/api/ClientReg?code=<function-key>";
        /// <summary>
        /// Each URL in this region is a const with its query string included, so, like gCacheDir,
        /// the whole string is compiled into every assembly that uses it and changes only after
        /// those callers are rebuilt.
        /// </summary>
        public const string sCliQry = "https://functions.example/api/CliQry?code=<function-key>";
        public const string sDoWork = "https://functions.example/api/DoWork?code=<function-key>";
        public const string sDumpHashTable = "https://functions.example/api/DumpHashTable?code=<function-key>";
        public const string sHTQuery = "https://functions.example/api/HTQuery?code=<function-key>";
        public const string sImmediateChange = "https://functions.example/api/ImmediateChange?code=<function-key>";
        public const string sPeriodicUpdate = "https://functions.example/api/PeriodicUpdate?code=<function-key>";
        public const string sRegisterEvent = "https://functions.example/api/RegisterEvent?code=<function-key>";
        public const string sServicePing = "https://functions.example/api/ServicePing?code=<function-key>";
        public const string sVersionCheck = "https://functions.example/api/VersionCheck?code=<function-key>";
        public const string xDroppedConn = "https://functions.example/api/xDroppedConn?code=<function-key>";
        public const string xRequestBinaries = "https://functions.example/api/xRequestBinaries?code=<function-key>";
        public const string xValidateIndx = "https://functions.example/api/xValidateIndx?code=<function-key>";
        #endregion
        //
        #endregion
        // 
        // -------------  WSServices (GARNODEXService) return codes ---------
        public const int SERVICEPROCESSORNOTFOUND = -1;
        /// <summary>
        /// These WSServices codes run from -1 down to -6, one per cause. Matching must test exact
        /// values, because a sign test such as &lt; 0 also catches the client-status codes above.
        /// </summary>
        public const int MODULENOTFOUND = -2;
        public const int MYCSTOOBUSY = -3;
        public const int FORCEDMACHINENOTFOUND = -4;
        public const int RESPONSELACKSENDINDICATOR = -5;
        public const int MINIONERROR = -6;
        //
        // globals needed by GARNODEX
        public static string gGARNODEXGatewayDomain = "";
        /// <summary>
        /// Gateway and connection settings start as empty strings and port 0, and those are the
        /// only values any reader sees until something assigns them.
        /// </summary>
        public static int gGARNODEXGatewayPort = 0;
        public static string gGARNODEXConnsDomain = "";
        public static int gGARNODEXConnsPort = 0;
        /// <summary>
        /// Held as one string, not a collection, so any multiple endpoints have to share this
        /// value.
        /// </summary>
        public static string gGARNODEXConnsEndpoints = "";
        //
        public const string READ_REMOTE_API_URL = "https://iplookup.example/api/GetIPDest?code=<function-key>";
    }

    // .............................................................................
    // --- Telemetrics field markers
    [AttributeUsage(AttributeTargets.Property)]
    public class TelRemoveFieldAttribute : Attribute
    {
    }
    /// <summary>
    /// Like TelRemoveFieldAttribute, this marker has no members, so only its presence on a property
    /// counts. AttributeUsage limits it to properties, placing it on a field or class is a compile
    /// error, and AllowMultiple stays at its default of false.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class TelObfuscateFieldAttribute : Attribute
    {
    }
    /// <summary>
    /// SerializableAttribute only affects serializers that check for it; System.Text.Json ignores
    /// it.
    /// </summary>
    [Serializable]
    public class GARNODEXInternalGlobals
    {
        /// <summary>
        /// Sets both capabilities to 0, the same values the auto-properties would start with
        /// anyway, so a new instance reports zero capability until assigned.
        /// </summary>
        public GARNODEXInternalGlobals()
        {
            SystemCalcCapability = 0;
            GPUCalcCapability = 0;
        }
        /// <summary>
        /// System capability is an unsigned integer while GPU capability is a double, so comparing
        /// or combining the two needs an explicit conversion.
        /// </summary>
        public ulong SystemCalcCapability { get; set; }
        public double GPUCalcCapability { get; set; }
    }
    /// <summary>
    /// Holds an ID and three timings with nothing linking them, so derived figures are the caller's
    /// job; for example, a RoundTrip of 250 ms less a StoC of 40 ms leaves 210 ms spent outside the
    /// server.
    /// </summary>
    public class GARNODEXInternalCtx
    {
        /// <summary>
        /// Has no initializer, so it is null at run time until set, despite its non-nullable type;
        /// the same holds for other reference properties without initializers in this file.
        /// </summary>
        public string ID { get; set; }
        //
        // diagnostic and telemetric outputs
        public TimeSpan RoundTrip { get; set; } // roundtrip time to the GARNODEX server
        public TimeSpan StoC { get; set; } // roundtrip within the server
        public TimeSpan IntRespTime { get; set; } // time GARNODEX server said internal execution took
    }
    //
    // used as input and as output from the multicall proxy APIs
    //
    public class GARNODEXMultiCallRequest
    {
        /// <summary>
        /// InputParms may be null, while UserContext is declared non-nullable yet has no
        /// initializer, so both can be null on a new instance.
        /// </summary>
        public string[]? InputParms { get; set; }
        public string UserContext { get; set; }
    }
    public class GARNODEXMultiCallResponse
    {
        /// <summary>
        /// Sets the strings to "" so callers can read them without null checks. Properties not
        /// listed here, such as ExecutionTime and the byte counts, stay at TimeSpan.Zero and 0.
        /// </summary>
        public GARNODEXMultiCallResponse()
        {
            Module = "";
            Response = "";
            // -1 is also the value of SERVICEPROCESSORNOTFOUND, so a response whose code was never
            // assigned cannot be told apart from that code by value alone.
            ResponseCode = -1;
            UserContext = "";
            // new DateTime(0) is zero ticks, the same as DateTime.MinValue with Kind Unspecified,
            // so a zero-tick value means the time was never filled in.
            ClientStartTime = new DateTime(0);
            ResponseReturnedTime = new DateTime(0);
            UniqueID = "";
        }
        public string? Module { get; set; }
        public string? Response { get; set; }
        public int ResponseCode { get; set; }
        public string? UserContext { get; set; }
        public DateTime ClientStartTime { get; set; }
        public DateTime ResponseReturnedTime { get; set; }
        public string? UniqueID { get; set; }
        public TimeSpan ExecutionTime { get; set; }
        public Int64 ExecutionPrivateBytes { get; set; }
        public Int64 ExecutionWorkingSet { get; set; }
        public TimeSpan TotalProcessorTime { get; set; }
        public TimeSpan UserProcessorTime { get; set; }
        public TimeSpan RoundTripTime { get; set; }
    }
    /// <summary>
    /// Bundles an instance number with one request and one response. Request, Response and Hints
    /// have no initializers and start as null; oSecr is typed object, so its content is whatever
    /// the assigning code stores.
    /// </summary>
    public class GARNODEXMultiDataX
    {
        public int Instance { get; set; }
        public GARNODEXMultiCallRequest Request { get; set; }
        public GARNODEXMultiCallResponse Response { get; set; }
        public string Module { get; set; }
        public float Version { get; set; }
        public object oSecr { get; set; }
        public ExecutionHints Hints { get; set; }
    }
    /// <summary>
    /// Content travels as Base64 text, where each 3 bytes become 4 characters: a 10-byte file takes
    /// 4 groups, giving 16 characters. Nothing here ties FileSize to the decoded length, so the two
    /// can disagree.
    /// </summary>
    public class GARNODEXFileInfo
    {
        public string FileName { get; set; }
        public string MimeType { get; set; }
        public long FileSize { get; set; }
        public string Base64Content { get; set; }
    }
    /// <summary>
    /// System.Text.Json uses the JsonPropertyName values for both reading and writing, so the JSON
    /// keys are the lowercase names and not the C# property names.
    /// </summary>
    public class BlobRequest
    {
        [JsonPropertyName("action")]
        public string? Action { get; set; }
        [JsonPropertyName("id")]
        public string? Id { get; set; }
        [JsonPropertyName("data")]
        public string? Data { get; set; }
        /// <summary>
        /// The JSON key is "setguid", all lowercase, unlike the C# name SetGuid; JSON that uses any
        /// other spelling of this key leaves the property null.
        /// </summary>
        [JsonPropertyName("setguid")]
        public string ? SetGuid { get; set; }
    }
    //
    // .............................................................................
    // Ollama process monitoring
    //
    public class LoadedModelDetails
    {
        /// <summary>
        /// The required members must be set in any object initializer, and System.Text.Json treats
        /// them as required on deserialization, throwing a JsonException when a key is missing from
        /// the input.
        /// </summary>
        [JsonPropertyName("parent_model")]
        public required string ParentModel { get; set; }

        [JsonPropertyName("format")]
        public required string Format { get; set; }

        [JsonPropertyName("family")]
        public required string Family { get; set; }

        [JsonPropertyName("families")]
        public required List<string> Families { get; set; }

        [JsonPropertyName("parameter_size")]
        public required string ParameterSize { get; set; }

        [JsonPropertyName("quantization_level")]
        public required string QuantizationLevel { get; set; }
    }
    public class LoadedModelStats
    {
        [JsonPropertyName("name")]
        public required string Name { get; set; }

        [JsonPropertyName("model")]
        public required string ModelName { get; set; }

        /// <summary>
        /// Not required, so a listing without "size" still deserializes, with Size left at 0.
        /// </summary>
        [JsonPropertyName("size")]
        public long Size { get; set; }

        [JsonPropertyName("digest")]
        public required string Digest { get; set; }

        [JsonPropertyName("details")]
        public required LoadedModelDetails Details { get; set; }

        /// <summary>
        /// Not required either; a missing "expires_at" leaves DateTime.MinValue, and a present one
        /// must be a date string System.Text.Json can parse, such as ISO 8601.
        /// </summary>
        [JsonPropertyName("expires_at")]
        public DateTime ExpiresAt { get; set; }

        [JsonPropertyName("size_vram")]
        public long SizeVram { get; set; }
    }
    /// <summary>
    /// Wraps the list under the "models" key; because Models is required, JSON without that key
    /// fails to deserialize instead of producing a null list.
    /// </summary>
    public class LocalModelHandlerlInVRamResponse
    {
        [JsonPropertyName("models")]
        public required List<LoadedModelStats> Models { get; set; }
    }
    /// <summary>
    /// MachineName starts as "" and ModelsInVRamNow as an empty array, so a fresh instance can be
    /// enumerated and serialized without null checks.
    /// </summary>
    public class ModelsInVRam_S
    {
        public string MachineName { get; set; } = "";
        public DateTime LatestModelExpiry { get; set; }
        /// <summary>
        /// The collection expression [] produces an empty array of length 0, not null.
        /// </summary>
        public LoadedModelStats[] ModelsInVRamNow { get; set; } = [];
        public DateTime ClientTimeStamp { get; set; }
    }
    public class ModelsInVRam_R
    {
        /// <summary>
        /// Defaults to "OK", so a new response reports OK before any code has checked anything.
        /// </summary>
        public string Status { get; set; } = "OK";
        public DateTime ClientTimeStamp { get; set; }
        public DateTime ServerTimeStamp { get; set; }
    }
    //
    // ------------------------- front-end service --------------
    //
    public class CallGARNODEX_S
    {
        public string Module { get; set; }
        public string Interpreter { get; set; }
        public float Version { get; set; }
        [TelObfuscateField]
        public string Secr { get; set; }
        [TelObfuscateField]
        public string CustomerKey { get; set; }   // identity of customer
        /// <summary>
        /// Origin's initializer runs in the constructor on each new instance, including during
        /// deserialization, so a received request keeps the sender's machine name only if the JSON
        /// carries Origin; otherwise it holds the local machine name.
        /// </summary>
        [TelObfuscateField]
        public string Origin { get; set; } = Environment.MachineName;
        public ExecutionHints? Hints { get; set; }  // --- guidance to drive execution packaging
        [TelRemoveField]
        public string? ContextIn { get; set; }
        /// <summary>
        /// Non-nullable but without an initializer, so a request built without arguments carries
        /// null here rather than an empty array.
        /// </summary>
        public string[] CmdLineParms { get; set; }
        [TelRemoveField]
        public List<GARNODEXFileInfo>? FileAttachments { get; set; }
        [TelObfuscateField]
        public string? UniqueIndx { get; set; }
        [TelRemoveField]
        public string? EndVisibleOutputSignal { get; set; }
        /// <summary>
        /// Both chunk values are nullable, so null can mark a request with no chunking apart from
        /// one that is chunk 0.
        /// </summary>
        public int? ChunkNumber { get; set; }
        public string? ChunkGroupID { get; set; }
        [TelRemoveField]
        public string? DbgForceClient { get; set; }
        public DateTime ClientTimeStamp { get; set; }
    }
    public class CallGARNODEX_R
    {
        public string? Output { get; set; }
        public int CallResponseCode { get; set; }
        public string? ContextOut { get; set; }
        public DateTime ClientTimeStamp { get; set; }
        public DateTime ServerTimeStamp { get; set; }
        public TimeSpan GARNODEXInternalResponseTm { get; set; } // server internal execution time
        //
        public string? UniqueID { get; set; }
        public string? ReqID { get; set; }
        public string? ChunkGroupId { get; set; }
        /// <summary>
        /// WebSocketError.Success has the value 0, so a response that never sets wsError reports
        /// Success.
        /// </summary>
        public WebSocketError wsError { get; set; }
        //
        public TimeSpan ExecutionTime { get; set; }
        public Int64 ExecutionPrivateBytes { get; set; }
        public Int64 ExecutionWorkingSet { get; set; }
        public TimeSpan TotalProcessorTime { get; set; }
        public TimeSpan UserProcessorTime { get; set; }
        public TimeSpan RoundTripTime { get; set; }
        public string? ExceptionMessage { get; set; }
        /// <summary>
        /// Starts false, so a response counts as final only when code sets this flag explicitly.
        /// </summary>
        public bool EndOfResponse { get; set; }

    }
    //
    // also reusable component ---------------------------
    public class cModule
    {
        public string ModuleGroupName { get; set; }
        public string JsonBlob { get; set; }
        public int JsonValidationParam { get; set; }
        /// <summary>
        /// Averages and standard deviation are doubles, but the RAM averages are UInt64, so any
        /// fraction is dropped when a computed average is stored.
        /// </summary>
        public Double AvModuleExecutionTime { get; set; }
        public Double StDevModuleExecutionTime { get; set; }
        public Double AvModuleProcessorTm { get; set; }
        public UInt64 AvModuleRamUseWS { get; set; }
        public UInt64 AvModuleRamUsePB { get; set; }
    }
    /// <summary>
    /// Pairs a description with a time; the DateTime Kind decides whether the value is local or
    /// UTC, since the type stores no zone.
    /// </summary>
    [Serializable]
    public class MachineEvents
    {
        public string EventDesc { get; set; }
        public DateTime TimeStamp { get; set; }
    }
    //
    // runtime statistics (this class goes into cRegistration_S AND cPeriodReg_S RuntimeData property)
    //
    [Serializable]
    public class ClientRuntimePerformance
    {
        public Double AvCPU { get; set; }     // percentage (0-100)
        public Double PercCPUOver80 { get; set; }  // percentage
        public Double AvMemAvailable { get; set; }
        public Double AvPgSec { get; set; }
        public Double PercPgSecOver500 { get; set; }
        public Double AvDiskQ { get; set; }
        public Double PercDiskQOver20 { get; set; }
        /// <summary>
        /// The same capability pair appears as SystemCalcCapability in several classes, as
        /// SystemCalcCapabilities in cImmediateChange_S and as SystemCapability in cPeriodReg_S, so
        /// values copied between these classes have to be mapped by hand.
        /// </summary>
        public UInt64 SystemCalcCapability { get; set; }
        public Double GPUCalcCapability { get; set; }
        public DateTime ClientTimeStamp { get; set; }
    }
    public class cRegistration_S
    {
        public int ID { get; set; }
        public DateTime LastUpdatedUtc { get; set; }
        [TelObfuscateField]
        public string CustomerKey { get; set; }
        [TelObfuscateField]
        public string UniqueIndx { get; set; }
        public UInt64 UniqueIndxHash { get; set; }
        [TelObfuscateField]
        public string MachineName { get; set; }
        public int ClientPid { get; set; }
        [TelObfuscateField]
        public string IPHostname { get; set; }
        [TelObfuscateField]
        public string[] IPAddresses { get; set; }
        public string OSVer { get; set; }
        public bool DebugCli { get; set; }
        public string ProcessorArch { get; set; }
        public UInt64 PhysicalRam { get; set; }
        public int ProcessorCount { get; set; }
        public string ClientVersion { get; set; }
        public string ProcessorID { get; set; }
        public string Timezone { get; set; }  //--in Windows timezone ID format no translation
        public DateTime CurrentMachineTime { get; set; }  // resolve timezone issues
        public DateTime RegClientTimeStamp { get; set; }
        public List<cModule> ? ModulesInfo { get; set; } // for multi-thread support
        [TelRemoveField]
        public List<NetAdapters> myAdapters { get; set; }
        public List<VideoAdapters>? myGraphicsCards { get; set; }
        public string ListenSocketAddr { get; set; }
        public bool WSConnected { get; set; }
        public bool OnACPower { get; set; }
        public int BatteryPerc { get; set; }
        public uint IdleSeconds { get; set; }
        public TimeSpan RoundtripLatency { get; set; }
        public TimeSpan OSRuntime { get; set; }
        public bool RuntimeReceived { get; set; } // set to true if first RT info is received
        public UInt64 SystemCalcCapability { get; set; }
        public double GPUCalcCapability { get; set; }
        public UInt64 WorkitemsAssigned { get; set; }
        public UInt64 WorkitemsReturned { get; set; }
        public int OutstandingCalls { get; set; }   // workitems assigned - workitems returned
        public DateTime LastRequestTime { get; set; }
        public double ServiceCallsPerHour { get; set; }
        public int CallsInCache { get; set; }
        [TelObfuscateField]
        public string WebSockEndpointServer { get; set; }   // this is where we register after connection
        /// <summary>
        /// An int here, while xRequestCancel_S carries its ConnectionInstance as a string, so
        /// moving the value between them needs a conversion.
        /// </summary>
        public int ConnsInstance { get; set; }
        public ClientRuntimePerformance RuntimeData { get; set; } // cache runtime data stream to here
        [TelObfuscateField]
        public int DBIdentity { get; set; }     // stamp for DB reg
        public DateTime TmAddedToCache { get; set; }     // timestamp added to cache
        // the next 2 are for processing cache, during max priority search, to designate which machine is being considered
        public bool TmpContainsModuleWereLookingFor { get; set; }  // diagnostic for when we discover a client is busy
        public bool TmpOKToRouteTo { get; set; }
        public bool TmpDataInMem { get; set; } // true if data in memory structures
        [TelRemoveField]
        public string EndMarker { get; set; }
    }
    /// <summary>
    /// Echoes ClientTimeStamp beside ServerTimeStamp, so one response carries both clocks for
    /// comparison.
    /// </summary>
    public class cRegistration_R
    {
        public int ID { get; set; }
        public string UniqueID { get; set; }
        public string SocketEndpoint { get; set; }
        public DateTime ClientTimeStamp { get; set; }
        public DateTime ServerTimeStamp { get; set; }
        public string ReqStatus { get; set; }
    }
    //
    // client can call to register big changes in state
    //
    public class cImmediateChange_S
    {
        [TelObfuscateField]
        public string UniqueIndx { get; set; }
        [TelObfuscateField]
        public string CustomerKey { get; set; }
        public bool OnACPower { get; set; }
        public int BatteryPerc { get; set; }
        public TimeSpan RoundtripLatency { get; set; }
        public bool WSConnected { get; set; }
        [TelObfuscateField]
        public string WSEndpointAddress { get; set; }
        /// <summary>
        /// Plural names here (Capabilities) differ from the singular names in cRegistration_S,
        /// although the types, UInt64 and Double, are the same.
        /// </summary>
        public UInt64 SystemCalcCapabilities { get; set; }
        public Double GPUCalcCapabilities { get; set; }
        public uint IdleSeconds { get; set; }
        //
        public cModule ? NewAppAvailable { get; set; }
        public DateTime LocalSystemTime { get; set; }
        public DateTime ClientTimeStamp { get; set; }
    }
    public class cImmediateChange_R
    {
        public DateTime ClientTimeStamp { get; set; }
        public DateTime ServerTimeStamp { get; set; }
        public string ReqStatus { get; set; }
    }
    public class cPeriodReg_S
    {
        [TelObfuscateField]
        public string UniqueID { get; set; }
        [TelObfuscateField]
        public string MachineName { get; set; }
        public ClientRuntimePerformance RuntimeData { get; set; }
        /// <summary>
        /// Named SystemCapability and GPUCapability here, yet RuntimeData also carries
        /// SystemCalcCapability and GPUCalcCapability, so one message can hold two copies that
        /// disagree.
        /// </summary>
        public UInt64 SystemCapability { get; set; }
        public double GPUCapability { get; set; } 
        public TimeSpan OSRuntime { get; set; }
        //
        // things that could change ---------------
        //
        public DateTime LocalSystemTime { get; set; }
        public bool OnACPower { get; set; }
        public int BatteryPerc { get; set; }
        public uint IdleSeconds { get; set; }
        public bool WSConnected { get; set; }
        public double ServiceCallsPerHour { get; set; }
        public TimeSpan RoundTripTm { get; set; }
        public List<cModule> ModulesInfo { get; set; } // for multi-thread support
        [TelObfuscateField]
        public List<NetAdapters> NetAdapters { get; set; }
        public List<VideoAdapters>? GraphicsAdapters { get; set; }
        [TelRemoveField]
        public string[]? IpAddrs { get; set; }
        public DateTime ClientTimeStamp { get; set; }
    }
    public class cPeriodReg_R
    {
        public DateTime ClientTimeStamp { get; set; }
        public DateTime ServerTimeStamp { get; set; }
        public string ReqStatus { get; set; }
    }
    public class cVersionCheck_S
    {
        public string UniqueID { get; set; }
        public DateTime FileTimeStamp { get; set; }
        /// <summary>
        /// FileSize is an int, so it tops out at 2,147,483,647 bytes; a larger file does not fit
        /// this field.
        /// </summary>
        public int FileSize { get; set; }
        public DateTime LocalSystemTime { get; set; }
        public DateTime ClientTimeStamp { get; set; }
    }
    public class cVersionCheck_R
    {
        public string ClientModuleName { get; set; }
        public DateTime ServiceFileTimeUtc { get; set; }
        public DateTime ClientTimeStamp { get; set; }
        public DateTime ServerTimeStamp { get; set; }
        public string ReqStatus { get; set; }
        /// <summary>
        /// Defaults to false, so a response where Update is never set reads as no update.
        /// </summary>
        public bool Update { get; set; }
    }
    public class cRegEvent_S
    {
        public string UniqueID { get; set; }
        public string MachineName { get; set; }
        public string EventDesc { get; set; }
        public DateTime LocalSystemTime { get; set; }
        public DateTime ClientTimeStamp { get; set; }
    }
    public class cRegEvent_R
    {
        public DateTime ClientTimeStamp { get; set; }
        public DateTime ServerTimeStamp { get; set; }
        public string ReqStatus { get; set; }
    }
    /// <summary>
    /// Cancelled and Timeout are separate flags and nothing here stops both from being true, so
    /// readers must decide which one wins.
    /// </summary>
    public class AsyncRequestCompletion_S
    {
        public string CausalityID { get; set; }
        public string UniqueID { get; set; }
        public int ReturnCode { get; set; }
        public bool Cancelled { get; set; }
        public bool Timeout { get; set; }
        public DateTime ClientTimeStamp { get; set; }
    }
    public class AsyncRequestCompletion_R
    {
        public DateTime ClientTimeStamp { get; set; }
        public DateTime ServerTimeStamp { get; set; }
        public string ReqStatus { get; set; }
    }
    /// <summary>
    /// The payload travels as an already-serialized string with its object name, so the receiver
    /// needs ObjectName to know what type to deserialize SerializedObject into.
    /// </summary>
    public class TelProxy_S
    {
        public string ConfigKey { get; set; }
        public string ObjectName { get; set; }
        public string SerializedObject { get; set; }
        public DateTime ClientTimeStamp { get; set; }
    }
    public class TelProxy_R
    {
        public DateTime ClientTimeStamp { get; set; }
        public DateTime ServerTimeStamp { get; set; }
        public string ReqStatus { get; set; }
    }

    /// <summary>
    /// NetworkInterfaceType and OperationalStatus are enums from System.Net.NetworkInformation,
    /// which is why that namespace is imported; by default System.Text.Json writes them as numbers.
    /// </summary>
    public class NetAdapters
    {
        public int Indx { get; set; }
        public NetworkInterfaceType NetType { get; set; }
        public string NetSuffix { get; set; }
        public OperationalStatus Status { get; set; }
        public Int64 Speed { get; set; }
        public string[] GatewayAddresses { get; set; }
    }
    public class VideoAdapters
    {
        public string Name { get; set; }
        public Int64 AdapterRam { get; set; }
    }
    //
    public class cExecuteRequest
    {
        public string UniqueIndx { get; set; }  // from client
        public string Module { get; set; }    // module being executed
        public bool OnboardCommand { get; set; }
        public string Interpreter { get; set; }
        public float Version { get; set; }
        /// <summary>
        /// Typed object, so the JSON shape of whatever is stored here depends on its run-time type
        /// when serialized.
        /// </summary>
        public object SecrPrincipal { get; set; }
        public byte[] Binaries { get; set; }
        /// <summary>
        /// Binaries and PopulateBinaries are separate, so the flag and the array contents are not
        /// kept in step by this class.
        /// </summary>
        public bool PopulateBinaries { get; set; }
        public ExecutionHints Hints { get; set; }
        public string[] InputParms { get; set; }
        public List<GARNODEXFileInfo>? FileAttachments { get; set; }     // files being attached and their MIME Types
        public string? Context { get; set; }
        public string? EndVisibleOutputSignal { get; set; }
        //
        // ------------------- Telemetrics -----------------
        //
        public xTelContext InternalTelContext { get; set; }
        public string GARNODEXConnsTraceId { get; set; }
        public string CausalityId { get; set; }
        /// <summary>
        /// An unsigned 64-bit count, so it cannot go negative, and decrementing it from 0 wraps to
        /// UInt64.MaxValue in unchecked code.
        /// </summary>
        public UInt64 NodeNumRoundtrips { get; set; }
        public DateTime ServerTimeStamp { get; set; }
    }
    /// <summary>
    /// Carries output for one chunk, numbered by ChunkNum, and EndOfResponse marks whether more
    /// chunks follow.
    /// </summary>
    public class cExecuteResponse
    {
        [TelObfuscateField]
        public string UniqueIndx { get; set; }
        public int ReturnCode { get; set; }
        public ExecutionHints? Hints { get; set; }
        [TelRemoveField]
        public string? Context { get; set; }
        public int ChunkNum { get; set; }
        public string Output { get; set; }
        //
        public TimeSpan ExecutionTime { get; set; }
        public Int64 ExecutionPrivateBytes { get; set; }
        public Int64 ExecutionWorkingSet { get; set; }
        public TimeSpan TotalProcessorTime { get; set; }
        public TimeSpan UserProcessorTime { get; set; }
        public string? GARNODEXConnsTraceId { get; set; }
        public string? CausalityId { get; set; }
        public DateTime ServerTimeStamp { get; set; }
        public DateTime ClientTimeStamp { get; set; }
        public string? Exception { get; set; }
        //
        public int AggregateTokens { get; set; }
        public bool FoundContext { get; set; }
        /// <summary>
        /// These three times default to DateTime.MinValue, so a MinValue reading means the event
        /// was not recorded.
        /// </summary>
        public DateTime AppLaunchTime { get; set; }
        public DateTime FirstTokenTime { get; set; }
        public DateTime WhenFoundContext { get; set; }
        //
        public xTelContext? InternalTelContext { get; set; }
        
        //
        // -----------------------
        //
        public decimal TokensPerSec { get; set; }
        public TimeSpan MYCSDuration { get; set; }
        public WebSocketError wsError { get; set; }
        public string? MYCSEndpoint { get; set; }
        public string? MYCCEndpoint { get; set; }
        public bool EndOfResponse { get; set; }
    }
    //
    // xValidateID_S - used to validate an ID back on the service
    //
    public class xValidateID_S
    {
        /// <summary>
        /// Uses xCliTimeStamp instead of ClientTimeStamp, so the JSON key differs from the other
        /// message pairs and generic code that reads ClientTimeStamp will not find it.
        /// </summary>
        public string UniqueID { get; set; }
        public int ID { get; set; }
        public string RemoteEndpoint { get; set; }
        public int PID { get; set; }
        public DateTime xCliTimeStamp { get; set; }
    }
    public class xValidateID_R
    {
        public DateTime xCliTimeStamp { get; set; }
        public DateTime ServerTimeStamp { get; set; }
        public string ReqStatus { get; set; }
    }
    public class WSServerReg_S
    {
        public string RemoteEndpoint { get; set; }
        public int PID { get; set; }
        public DateTime xCliTimeStamp { get; set; }
    }
    public class WSServerReg_R
    {
        public DateTime xCliTimeStamp { get; set; }
        public DateTime ServerTimeStamp { get; set; }
        public string ReqStatus { get; set; }
    }
    //
    public class xDroppedConns_S
    {
        /// <summary>
        /// The JSON key is "configKey" with a lowercase c, different from ConfigKey in TelProxy_S,
        /// because System.Text.Json uses names as declared unless a naming policy is set.
        /// </summary>
        [TelObfuscateField]
        public List<string> DroppedConnections { get; set; }
        public int ActiveConnections { get; set; }
        [TelObfuscateField]
        public string configKey { get; set; }
        public DateTime xCliTimeStamp { get; set; }
    }
    public class xDroppedConns_R
    {
        public DateTime xCliTimeStamp { get; set; }
        public DateTime ServerTimeStamp { get; set; }
        public string ReqStatus { get; set; }
    }
    //
    // xRequestBinaries_S
    //
    public class xRequestBinaries_S
    {
        /// <summary>
        /// A single string, so any request for several binaries has to be encoded inside this one
        /// value.
        /// </summary>
        public string AppBinariesNeeded { get; set; }
        public DateTime xCliTimeStamp { get; set; }
    }
    public class xRequestBinaries_R
    {
        /// <summary>
        /// Nullable, and System.Text.Json writes a byte array as one Base64 string, which grows its
        /// size by about a third.
        /// </summary>
        public byte[]? Binaries {get;set;}
        public DateTime xCliTimeStamp { get; set; }
        public DateTime ServerTimeStamp { get; set; }
        public string ReqStatus { get; set; }
    }
    //
    public class xRequestCancel_S
    {
        [TelObfuscateField]
        public string RequestID { get; set; }
        [TelObfuscateField]
        public string UniqueIndx { get; set; }
        [TelObfuscateField]
        public string ConnectionInstance { get; set; }
        public DateTime ClientTimeStamp { get; set; }
    }
    public class xRequestCancel_R
    {
        public DateTime ClientTimeStamp { get; set; }
        public DateTime ServerTimeStamp { get; set; }
        public string ReqStatus { get; set; }
    }
    //
}
