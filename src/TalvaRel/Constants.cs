namespace TalvaRel
{
	/// <summary>
	/// Contains global constants used throughout the GARNODEX system.
	/// </summary>
	public static class Constants
	{

		/// <summary>
		/// A special sanity check code to verify that a connection is still alive.
		/// </summary>
		public const string CONNECTIONALIVECODEVERIFICATION = "βλάκα";

		/// <summary>
		/// A special message indicating that an operation was cancelled.
		/// </summary>
		public const string CANCELLED = "ακυρωθεί";

		/// <summary>
		/// The interval (in milliseconds) at which progress or reporting updates are sent.
		/// </summary>
		public const int REPORTINGINTERVAL = 600000;

		/// <summary>
		/// The MYCc telephone routing file
		/// </summary>
		public const string TelRouteFile = "TelRoute.tob";

		/// <summary>
		/// The configuration file.
		/// </summary>
		public const string CONFIGFILE = "GARNODEXConfig.tob";



		/// <summary>
		/// The known root for where all of the data are stored on the server
		/// </summary>
		public const string SERVICEAPPDATAROOT = "GARNODEXService";

		/// <summary>
		/// The argument that tells GARNODEXServices.exe to generate a new description.tob file.
		/// </summary>
		public const string GENKEYPARM = "GENKEY";

		/// <summary>
		/// The argument that tells the GARNODEX Installer to optionally regenerate a new description.tob file.
		/// </summary>
		public const string CONFIGKEY = "CONFIGKEY";

		/// <summary>
		/// The function key travels in the query string, so the whole URL must be handled as a
		/// credential.
		/// </summary>
		public const string GETMYCXURL = "https://config-service.example/api/GetMYCx?code=YOUR_FUNCTION_KEY";

	}
}
