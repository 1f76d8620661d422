/*
 * Holds plain data shapes for routing diagnostics, process and GPU measurements, gateway settings
 * and connection telemetry. It also holds a counter class whose tallies live in static fields
 * shared by every instance. Most types are field or property bags with no behaviour. cAppTracking
 * differs: it increments its counters atomically through Interlocked, while its properties read
 * and overwrite the same static values directly. The three GARNODEXConnsTel classes share a
 * ConfigKey, a timestamp, two endpoint strings, a machine name and a process id. The update form
 * adds a sequence number and per-event counts.
 */
#pragma warning disable IDE0059 // Unnecessary assignment of a value
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
namespace NorveRa
{
    /// <summary>
    /// All fields start at zero, false or null, so a fresh instance holds no recorded values. The
    /// fields are public and mutable, with no locking.
    /// </summary>
    public class xTelContext
    {
        public xTelContext() {}
        
        public int NumCandidatePCs = 0;
        public int HowManyBusy = 0;
        public int NumWithModule = 0;
        public int NumOKToRouteTo = 0;
        public int NumWithModelInMem = 0;
        public bool IsGPUDependent = false;
        public bool IsBroadDistribution = false;
        public string? FoundUniqueID { get; set; }
        public bool ClientWithoutModuleFoundNotOKToInstall = false;
        public bool ScannedToLookForLeasyBusyMachine = false;
        public bool AllRejectedAsBusy = false;
        public string? Sequence = null;
        public bool DoesFoundPCHaveModule = false;
        public int OutstandingCallsOnFoundPC = 0;
        public bool OKToRouteToFoundPC = false;
        public int MillsecondsSinceLastCall = 0;
        /// <summary>
        /// Point_1 to Point_12 stay null until assigned, so null marks a point that was never
        /// reached, as distinct from a recorded time.
        /// </summary>
        public DateTime? Point_1   = null;
        public DateTime? Point_2   = null;
        public DateTime? Point_3   = null;
        public DateTime? Point_4   = null;
        public DateTime? Point_5   = null;
        public DateTime? Point_6   = null;
        public DateTime? Point_7   = null;
        public DateTime? Point_8   = null;
        public DateTime? Point_9   = null;
        public DateTime? Point_10  = null;
        public DateTime? Point_11  = null;
        public DateTime? Point_12  = null;
    }

    /// <summary>
    /// Every measure starts at zero, and Time is left at DateTime.MinValue until set.
    /// </summary>
    [Serializable]
    public class cAppExecutionStats
    {
        public DateTime    Time                { get; set; }
        public TimeSpan    ExecutionTm         { get; set; } = TimeSpan.Zero;
        public long        PrivateBytes        { get; set; } = 0;
        public long        WorkingSet          { get; set; } = 0;
        public TimeSpan    ProcessorTm         { get; set; } = TimeSpan.Zero;
    }

    [Serializable]
    public class SysCapabilityCheckRecord
    {
        public DateTime   Timestamp             { get; set; }
        public ulong      SystemCapabilities    { get; set; }
        public double     GPUCapabilities       { get; set; }
        public string?    SetByIndx             { get; set; }
    }

    /// <summary>
    /// Being a struct, a result is copied on assignment, so a change to a copy never reaches the
    /// original. Its strings default to null.
    /// </summary>
    public struct GPUBenchmarkResult
    {
        public DateTime Timestamp   { get; set; }
        public string? Device      { get; set; }
        public string? PyTorchVersion { get; set; }
        public string? CUDAVersion { get; set; }
        public double Metric      { get; set; }
        public double ExecutionTime  { get; set; }
        public int MatMulCount     { get; set; }
        public int ConvCount       { get; set; }
    }

    public class cAppTracking
    {
        /// <summary>
        /// These counters are static, so there is one set of counts for the whole process, shared
        /// by every cAppTracking instance.
        /// </summary>
        static int NumCalls     = 0;
        static int NumOK        = 0;
        static int NumErrors    = 0;
        static int NumSendErrors = 0;

        /// <summary>
        /// Each returns the value its own atomic increment produced, so concurrent callers get
        /// distinct values.
        /// </summary>
        public int IncrCalls()      { return System.Threading.Interlocked.Increment(ref NumCalls); }
        public int IncrOK()         { return System.Threading.Interlocked.Increment(ref NumOK); }
        public int IncrErrors()     { return System.Threading.Interlocked.Increment(ref NumErrors); }
        public int IncrSendErrors() { return System.Threading.Interlocked.Increment(ref NumSendErrors); }

        public List<string>? Machines { get; set; }
        /// <summary>
        /// The setters overwrite the shared statics without Interlocked. Setting Calls to 0 on any
        /// instance resets it for all, and the next IncrCalls then returns 1. The getters are plain
        /// reads.
        /// </summary>
        public int  Calls { get { return NumCalls; }     set { NumCalls = value; } }
        public int  OK    { get { return NumOK; }        set { NumOK = value; } }
        public int  SendError  { get { return NumSendErrors; } set { NumSendErrors = value; } }
        public int  Error { get { return NumErrors; }    set { NumErrors = value; } }
        /// <summary>
        /// The round-trip time, Machines and Stats belong to each instance, unlike the four static
        /// counters.
        /// </summary>
        public TimeSpan AvServiceRoundTripTm { get; set; } = TimeSpan.Zero;
        public cAppExecutionStats? Stats { get; set; }
    }

    /// <summary>
    /// This holds two domain and port pairs. A port reads 0 and a domain reads null until set.
    /// </summary>
    public class GARNODEXConfigTemp
    {
        public string? GARNODEXGatewayDomain1 { get; set; }
        public int     GARNODEXGatewayPort1   { get; set; }
        public string? GARNODEXConnsDomain1   { get; set; }
        public int     GARNODEXConnsPort1     { get; set; }
    }

    /// <summary>
    /// Peak process figures, stored as given with no checks.
    /// </summary>
    public class ProcessMaxes
    {
        public long     MaxPrivateBytes { get; set; }
        public long     MaxWorkingSet   { get; set; }
        public TimeSpan MaxProcessorTm  { get; set; }
        public TimeSpan MaxUserProcTm   { get; set; }
    }


    public class DiagReport
    {
        public string? OrgID                  { get; set; }
        public string? OriginatingComponent   { get; set; }
        public string? DataStructureName      { get; set; }
        public string? Payload                { get; set; }
    }

    /// <summary>
    /// The counts are plain ints, and Sequencenum orders successive updates from the same Pid.
    /// </summary>
    public class GARNODEXConnsTelUpdate
    {
        [TelObfuscateField]public string?       ConfigKey                    { get; set; }
        public DateTime? Datetime                 { get; set; }
        public string?                          MYCSEndpoint                 { get; set; }
        public string?                          MYCCEndpoint                 { get; set; }
        [TelObfuscateField]public string?       Machinename                  { get; set; }
        public int                              Pid                          { get; set; }
        public int                              Sequencenum                  { get; set; }
        public int                              Numconnects                  { get; set; }
        public int                              Numunusablesockets           { get; set; }
        public int                              Numsocketsclosedoraborted    { get; set; }
        public int                              Numworkrequests              { get; set; }
        public int                              Numworkcancels               { get; set; }
        public int                              Numaliverequests             { get; set; }
        public int                              Numbinaryrequests            { get; set; }
        public int                              Numerrwebsockwentaway        { get; set; }
        public int                              Numerrnorecinhashtable       { get; set; }
        public int                              NumerrrequestprocessingtoSP  { get; set; }
        public int                              NumerrconnsclosedfromSP      { get; set; }
    }

    /// <summary>
    /// This has the same six fields as the shutdown message and the first six of the update.
    /// </summary>
    public class GARNODEXConnsTelInit
    {
        [TelObfuscateField]public string?       ConfigKey                    { get; set; }
        public DateTime? Datetime                 { get; set; }
        public string?                          MYCSEndpoint                 { get; set; }
        public string?                          MYCCEndpoint                 { get; set; }
        [TelObfuscateField]public string?       Machinename                  { get; set; }
        public int                              Pid                          { get; set; }
    }

    public class GARNODEXConnsTelShutdown
    {
        [TelObfuscateField]public string?       ConfigKey                    { get; set; }
        public DateTime? Datetime                 { get; set; }
        public string?                          MYCSEndpoint                 { get; set; }
        public string?                          MYCCEndpoint                 { get; set; }
        [TelObfuscateField]public string?       Machinename                  { get; set; }
        public int                              Pid                          { get; set; }
    }
}
