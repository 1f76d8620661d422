using System;

namespace NorveRa
{
	public enum ServiceType
	{
		GARNODEXService,
		GARNODEXConns,
		GARNODEXBoth
	}
	public enum ClientType
	{
		Physical,
		Virtual,
		Both
	}


	/// <summary>
	/// Defines various optional execution hints that can be used to optimize 
	/// the resource allocation and deployment strategy for the current workload. 
	/// 
	/// Usage:
	/// - Combine hints using bitwise OR (|) to indicate multiple characteristics.
	/// - Example: var hints = ExecutionHints.LongRunning | ExecutionHints.Async;
	/// - Test for specific hints using bitwise AND (&amp;):
	///     if ((hints &amp; ExecutionHints.CPUBound) != 0)
	///     {
	///         // CPU-bound logic
	///     }
	/// </summary>
	[Flags]
	public enum ExecutionHints
	{
		None = 0,                         // No specific hints
		LongRunning = 1 << 1,             // For tasks that run for an extended period
		CPUBound = 1 << 2,                // For CPU-intensive tasks
		MemoryBound = 1 << 3,             // For tasks requiring high memory usage
		FastDisk = 1 << 4,                // For tasks requiring fast disk access
		GPUDependent = 1 << 5,            // For GPU-accelerated tasks
		BroadDistribution = 1 << 6,       // Spread the workload across multiple nodes
		DontDeployNew = 1 << 7,           // Avoid deploying new resources for this task
		Async = 1 << 8,					// Indicates that the operation is asynchronous
		GPUPreferred = 1 << 9,            // For tasks that prefer GPU acceleration
										  // but can fall back to CPU when GPU resources are unavailable
		RequestChunk = 1 << 10,		// Indicates whether the next chunk is to be sent.
		LastChunk = 1 << 11,		// Indicates the last chunk.
	}

}
