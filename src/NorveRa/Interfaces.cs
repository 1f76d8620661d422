#pragma warning disable IDE0090 // Use 'new(...)'
#pragma warning disable SYSLIB1045
#pragma warning disable RCS1235 // Optimize method call
#pragma warning disable CA1860   //Preferring Any() over Count()
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime;
using System.Runtime.Loader;
using TalvaRel;
using Newtonsoft.Json;
using static NorveRa.GARNODEXGlobals;
namespace NorveRa
{
    [Serializable]
    public class GARNODEXConfigInstanceRow
    {
        /// <summary>
        /// Neither constructor assigns InstanceId, so it stays Guid.Empty unless the caller sets
        /// it. Remove matches on this value, so every row left at Guid.Empty is removed together.
        /// </summary>
        public Guid        InstanceId                {get; set;}
        /// <summary>
        /// Neither constructor is marked SetsRequiredMembers, so each construction must set this in
        /// an object initializer.
        /// </summary>
        public required string UniqueMachineID      {get; set;}
        public ServiceType ServiceType               {get; set;}
        public string[]?   EndPointCommon            {get; set;}        // eg http://foobar
        public string      RegKey                    {get; set;}
        public bool        Enabled                   {get; set;} = true;
        public DateTime    ExpiryDate                {get; set;}
        public DateTime    CreatedOn                 {get; set;}
        /// <summary>
        /// This form sets no RegKey, and it leaves ExpiryDate and CreatedOn at DateTime.MinValue.
        /// </summary>
        public GARNODEXConfigInstanceRow() { }
        public GARNODEXConfigInstanceRow(ServiceType serviceType, string regKey)
        {
            ServiceType = serviceType;
            RegKey = regKey;
            // ExpiryDate is local time, fourteen days ahead; a row built at noon on day 1 expires
            // at noon on day 15. CreatedOn is not set here.
            ExpiryDate = DateTime.Now.AddDays(14);
        }
    }

    [Serializable]
    public class GARNODEXConfigInstances
    {
        public GARNODEXConfigInstances() { }

        /// <summary>
        /// The list is a public field, so editing it directly leaves IsDirty unchanged.
        /// </summary>
        public List<GARNODEXConfigInstanceRow> _instances = [];
        /// <summary>
        /// This class only ever sets IsDirty to true; clearing it is left to the caller.
        /// </summary>
        public bool IsDirty { get; set; } = false;

        public GARNODEXConfigInstanceRow Add(GARNODEXConfigInstanceRow instance)
        {
            _instances.Add(instance);
            IsDirty = true;
            return instance;
        }

        public bool Remove(Guid instanceId)
        {
            // IsDirty is set before the removal, so it becomes true even when no row matched and
            // false is returned.
            IsDirty = true;
            return (_instances.RemoveAll(i => i.InstanceId == instanceId) > 0);
        }

        /// <summary>
        /// A null or empty regKey or machine ID skips that filter. A serviceType of GARNODEXBoth or
        /// null matches every type, and a null enabled matches both states. With all filters empty,
        /// every row is returned.
        /// </summary>
        public IEnumerable<GARNODEXConfigInstanceRow> Search(string regKey, string UniqueMachineID, ServiceType? serviceType, bool? enabled = null)
        {
            // AsQueryable lets each optional filter add its own Where. The query is deferred, so
            // it reads _instances when enumerated and reflects any Add or Remove made after Search
            // returned.
            var session = _instances.AsQueryable();

            if (!string.IsNullOrEmpty(regKey))
                session = session.Where(i => i.RegKey == regKey);

            if (!string.IsNullOrEmpty(UniqueMachineID))
                session = session.Where(i => i.UniqueMachineID == UniqueMachineID);

            // For example, a serviceType of null or GARNODEXBoth adds no Where, and every type
            // passes.
            if (serviceType != null && serviceType != ServiceType.GARNODEXBoth)
                session = session.Where(i => i.ServiceType == serviceType);

            if (enabled.HasValue)
                session = session.Where(i => i.Enabled == enabled.Value);

            return session;
        }
        /// <summary>
        /// Unlike the overload above, the machine ID always has to match exactly. A row registered
        /// as GARNODEXBoth matches any requested type.
        /// </summary>
        public IEnumerable<GARNODEXConfigInstanceRow> Search(string uniqueMachineId, ServiceType? serviceType)
        {
            // For machine "A" asked for type X, the row ("A", GARNODEXBoth) matches and the row
            // ("A", Y) does not. A null uniqueMachineId matches only rows whose ID is null.
            return _instances.Where(x => x.UniqueMachineID == uniqueMachineId && (x.ServiceType == ServiceType.GARNODEXBoth || serviceType == null || x.ServiceType == serviceType));
        }

        /// <summary>
        /// Enabled and disabled rows are counted alike.
        /// </summary>
        public int Count { get { return _instances.Count; } }
    }

    /////////////////////////////////////////////////////////////////////////////////////////////
    // Register ClientPC
    public class cRegister_S
    {
        [TelObfuscateField]public required string    UniqueMachineID {get;set;}
        [TelObfuscateField]public ServiceType         Role            {get;set;}
        [TelObfuscateField]public string[]?           EndPointCommon  {get;set;}
        [TelObfuscateField]public required string     Key             {get;set;}
        public DateTime                               ClientTimeStamp {get;set;}
    }
    /// <summary>
    /// Each response returns the ClientTimeStamp next to a ServerTimeStamp, and ReqStatus is a
    /// nullable string.
    /// </summary>
    public class cRegister_R { public DateTime ClientTimeStamp {get;set;} public DateTime ServerTimeStamp {get;set;} public string? ReqStatus{get;set;} public DateTime RenewalTime {get;set;} }

    /////////////////////////////////////////////////////////////////////////////////////////////
    // Login
    public class cLogin_S
    {
        [TelObfuscateField]public required string     UserID              {get;set;}
        [TelObfuscateField]public string?             OrgID               {get;set;}
        [TelObfuscateField]public required string     PasswordToken       {get;set;}
        public DateTime                               ClientTimeStamp     {get;set;}
    }
    public class cLogin_R { public DateTime ClientTimeStamp {get;set;} public DateTime ServerTimeStamp {get;set;} public string? ReqStatus {get;set;} public string? Key {get;set;} }

    /////////////////////////////////////////////////////////////////////////////////////////////
    public class cGetMYCx_S
    {
        [TelObfuscateField]public required string    Key               {get;set;}
        [TelObfuscateField]public required ServiceType     Role             {get;set;}
        public DateTime                              ClientTimeStamp   {get;set;}
    }

    /// <summary>
    /// Machines holds whole instance rows, and may be null.
    /// </summary>
    public class cGetMYCx_R { public DateTime ClientTimeStamp {get;set;} public DateTime ServerTimeStamp {get;set;} public string? ReqStatus {get;set;} [TelObfuscateField]public GARNODEXConfigInstanceRow[]? Machines {get;set;} public TimeSpan Elapsed {get;set;} public string? ReqPayload {get;set;} [TelObfuscateField]public string? MachineName {get;set;}}

    /////////////////////////////////////////////////////////////////////////////////////////////
    // GARNODEXConfigInstance

    public class cEnabled_S
    {
        [TelObfuscateField] public string?         UniqueMachineID   {get;set;}
        [TelObfuscateField] public ServiceType     Role              {get;set;}
        [TelObfuscateField] public string?         Key               {get;set;}
        public              bool                   Enable            {get;set;}
        public              DateTime               ClientTimeStamp   {get;set;}
    }

    /// <summary>
    /// MachineRecordsAffected counts the rows the matching cEnabled_S request touched.
    /// </summary>
    public class cEnabled_R { public DateTime ClientTimeStamp {get;set;} public DateTime ServerTimeStamp {get;set;} public string? ReqStatus {get;set;} public int MachineRecordsAffected {get;set;} }

    /////////////////////////////////////////////////////////////////////////////////////////////
    public class CrashReport
    {
        /// <summary>
        /// Every argument is stored as given, and the properties are get-only. The LoadedModules
        /// list is still the caller's own list and can change.
        /// </summary>
        public CrashReport(string timestamp, string exception, string? stackTrace, AssemblyVersions assemblyVersions, string environment, List<string> loadedModules, string sourceFile, int lineNumber)
        {
            Timestamp = timestamp;
            Exception = exception;
            StackTrace = stackTrace;
            AssemblyVersions = assemblyVersions;
            Environment = environment;
            LoadedModules = loadedModules;
            SourceFile = sourceFile;
            LineNumber = lineNumber;
        }

        public string           Timestamp {get;}
        public string           Exception {get;}
        public string?          StackTrace {get;}
        public AssemblyVersions AssemblyVersions {get;}
        public string           Environment {get;}
        public List<string>     LoadedModules {get;}
        public string           SourceFile {get;}
        public int              LineNumber {get;}
    }

    public class AssemblyVersions
    {
        public AssemblyVersions(string assembly, string informational, string pdb, DateTime? buildDate)
        {
            Assembly = assembly;
            Informational = informational;
            Pdb = pdb;
            // A null buildDate becomes "N/A". Any other value is formatted by DateTime.ToString in
            // the current culture, so the text differs between machines.
            BuildDate = buildDate?.ToString() ?? "N/A";
        }

        public string Assembly {get;}
        public string Informational {get;}
        public string Pdb {get;}
        public string BuildDate {get;}
    }
    /////////////////////////////////////////////////////////////////////////////////////////////
}
