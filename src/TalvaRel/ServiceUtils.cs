using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace TalvaRel
{
	/// <summary>
	/// Static helpers only: one check for a hosted-app stopped page and two command-line parsers
	/// that collect every problem instead of stopping at the first.
	/// </summary>
	public class ServiceUtils
	{
		/// <summary>
		/// Attempts to parse an Azure default error page.
		/// Returns true if it is recognized as an Azure error page (isAzureErrorPage is then set to true),
		/// false otherwise (e.g., HTML is not recognized or is empty).
		/// </summary>
		public static bool TryParseAzureErrorPage(
			string htmlContent,
			out bool isAzureErrorPage,
			out string errorTitle,
			out string errorDescription)
		{
			// Default output values
			isAzureErrorPage = false;
			errorTitle = "";
			errorDescription = "";

			try
			{
				// Null, empty and whitespace-only input all end here with the outputs still at
				// their empty defaults.
				if (string.IsNullOrWhiteSpace(htmlContent))
				{
					// Parsing yields nothing
					return false;
				}

				// Convert to lowercase for simpler checks
				string lower = htmlContent.ToLowerInvariant();

				// Heuristic: Check for typical Azure "web app stopped/unavailable" strings
				if (!lower.Contains("<title>web app - unavailable</title>") &&
					!lower.Contains("error 403 - this web app is stopped") &&
					!lower.Contains("the web app you have attempted to reach is currently stopped") &&
					!lower.Contains("https://portal.azure.com") &&
					!lower.Contains("https://go.microsoft.com/fwlink"))
				{
					// It's not recognized as an Azure error page => parsing yields nothing
					return false;
				}

				// If we reach here, we found recognized Azure-check patterns
				isAzureErrorPage = true;

				// Attempt to parse <h1> and <p> for a quick snippet of title/description
				// <h1>
				TryExtractTextContent(htmlContent, "h1", out errorTitle);

				// <p>
				TryExtractTextContent(htmlContent, "p", out errorDescription);

				return true;
			}
			catch
			{
				// Any parse exception => parsing yields nothing
				return false;
			}
		}

		/// <summary>
		/// Helper to extract the first <tag> ... </tag> text content from an HTML string.
		/// Returns true if found (content not empty), false otherwise.
		/// </summary>
		internal static bool TryExtractTextContent(string input, string tag, out string content)
		{
			content = "";
			try
			{
				string openTag = "<" + tag;     // e.g. "<h1"
				string closeTag = "</" + tag + ">"; // e.g. "</h1>"

				// The open tag is matched without its closing '>', so tags carrying attributes
				// such as <h1 class="x"> are still found.
				int openIndex = input.IndexOf(openTag, StringComparison.OrdinalIgnoreCase);
				if (openIndex < 0)
					return false;

				// Move forward to find the '>' that ends the open tag
				int gtIndex = input.IndexOf('>', openIndex);
				if (gtIndex < 0)
					return false;
				// The content starts one character past '>'. For "<h1>Hi</h1>", '>' is at index 3,
				// so the content starts at index 4.
				gtIndex++; // skip the '>' itself

				// Find the matching close tag
				int closeIndex = input.IndexOf(closeTag, gtIndex, StringComparison.OrdinalIgnoreCase);
				if (closeIndex < 0)
					return false;

				// Substring is the content inside <tag> ... </tag>
				string raw = input.Substring(gtIndex, closeIndex - gtIndex).Trim();
				// Whitespace-only content is treated as not found.
				if (string.IsNullOrEmpty(raw))
					return false;

				content = raw;
				return true;
			}
			catch
			{
				return false;
			}
		}


		

		/// <summary>
		/// Returns fDetail, which is cleared by --minoutput. Callers should check paramErrors,
		/// because the return value says nothing about whether parsing succeeded.
		/// </summary>
		public static bool ParseRawConfigParamsMYCS(
			string[] args,
			bool fDetail,
			out Dictionary<string, string> parameters,
			out List<string> paramErrors,
			out int gatewayPort,
			out string connsEP)
		{
			// Inline domain validation
			bool IsValidDomain(string domain) =>
				Regex.IsMatch(domain, @"^(?!-)[A-Za-z0-9-]{1,63}(?<!-)((\.(?!-)[A-Za-z0-9-]{1,63}(?<!-))*\.[A-Za-z]{2,})?$");

			// Argument initialization
			parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			paramErrors = new List<string>();

			// Argument parsing
			for (int i = 0; i < args.Length; i++)
			{
				switch (args[i].ToLower())
				{
					case "--minoutput":
						fDetail = false;
						continue;

					case "--gatewaydomain":
					case "--gatewayport":
					case "--connsep":
						// A following token that starts with "--" is not consumed as a value, so
						// the next pass of the loop handles it as a flag.
						if (i + 1 >= args.Length || args[i + 1].StartsWith("--"))
						{
							paramErrors.Add($"Missing value for {args[i]}");
						}
						else
						{
							// A repeated flag overwrites its earlier value. The pre-increment
							// skips past the value token.
							parameters[args[i].Substring(2)] = args[++i];
						}
						break;

					default:
						paramErrors.Add($"Unknown parameter: {args[i]}");
						break;
				}
			}

			// Required parameters check
			gatewayPort = 0;
			connsEP = null;
			string[] required = { "GatewayDomain", "GatewayPort", "ConnsEP" };
			foreach (var param in required)
			{
				if (!parameters.ContainsKey(param))
				{
					paramErrors.Add($"Missing required parameter: --{param}");
				}
			}

			// Validate gateway parameters
			if (parameters.TryGetValue("GatewayDomain", out var gwDomain) &&
				!IPAddress.TryParse(gwDomain, out _) && !IsValidDomain(gwDomain))
			{
				paramErrors.Add("GatewayDomain must be a valid IP address or domain name");
			}

			if (parameters.TryGetValue("GatewayPort", out var gwPort))
			{
				// A failed TryParse leaves gatewayPort at 0, so callers must not use it when
				// errors were reported.
				if (!int.TryParse(gwPort, out gatewayPort) || gatewayPort < 1 || gatewayPort > 65535)
				{
					paramErrors.Add("GatewayPort must be 1-65535");
				}
			}

			// Validate ConnsEP
			if (parameters.TryGetValue("ConnsEP", out var connsEPValue))
			{
				connsEP = connsEPValue; // Assign the found value

				var endpoints = connsEP.Split(',', StringSplitOptions.RemoveEmptyEntries);
				if (endpoints.Length == 0)
				{
					paramErrors.Add("ConnsEP must contain at least one endpoint");
				}
				else
				{
					foreach (var ep in endpoints)
					{
						// Splitting on every ':' means an IPv6 literal never forms exactly two
						// parts and is reported as a format error.
						var parts = ep.Split(':');
						if (parts.Length != 2)
						{
							paramErrors.Add($"ConnsEP entry '{ep}' must be in format domain:port");
							continue;
						}

						var epDomain = parts[0].Trim();
						var epPort = parts[1].Trim();

						if (!IPAddress.TryParse(epDomain, out _) && !IsValidDomain(epDomain))
						{
							paramErrors.Add($"ConnsEP domain '{epDomain}' must be valid IP/domain");
						}

						if (!int.TryParse(epPort, out var port) || port < 1 || port > 65535)
						{
							paramErrors.Add($"ConnsEP port '{epPort}' must be 1-65535");
						}
					}
				}
			}

			return fDetail;
		}

		/// <summary>
		/// Same rules as ParseRawConfigParamsMYCS, except the conns target is a single domain plus
		/// port instead of a list.
		/// </summary>
		public static bool ParseRawConfigParamsMYCC(
			string[] args,
			bool fDetail,
			out Dictionary<string, string> parameters,
			out List<string> paramErrors,
			out int gatewayPort,
			out int connsPort)
		{
			// Inline domain validation
			bool IsValidDomain(string domain) =>
				Regex.IsMatch(domain, @"^(?!-)[A-Za-z0-9-]{1,63}(?<!-)((\.(?!-)[A-Za-z0-9-]{1,63}(?<!-))*\.[A-Za-z]{2,})?$");

			// Argument initialization
			parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			paramErrors = new List<string>();

			// Argument parsing
			for (int i = 0; i < args.Length; i++)
			{
				switch (args[i].ToLower())
				{
					case "--minoutput":
						fDetail = false;
						continue;

					case "--gatewaydomain":
					case "--gatewayport":
					case "--connsdomain":
					case "--connsport":
						if (i + 1 >= args.Length || args[i + 1].StartsWith("--"))
						{
							paramErrors.Add($"Missing value for {args[i]}");
						}
						else
						{
							parameters[args[i].Substring(2)] = args[++i];
						}
						break;

					default:
						paramErrors.Add($"Unknown parameter: {args[i]}");
						break;
				}
			}

			// Required parameters check
			gatewayPort = 0;
			connsPort = 0;
			string[] required = { "GatewayDomain", "GatewayPort", "ConnsDomain", "ConnsPort" };
			foreach (var param in required)
			{
				if (!parameters.ContainsKey(param))
				{
					paramErrors.Add($"Missing required parameter: --{param}");
				}
			}

			// Domain validation
			if (parameters.TryGetValue("GatewayDomain", out var gwDomain) &&
				!IPAddress.TryParse(gwDomain, out _) && !IsValidDomain(gwDomain))
			{
				paramErrors.Add("GatewayDomain must be a valid IP address or domain name");
			}

			if (parameters.TryGetValue("ConnsDomain", out var connsDomain) &&
				!IPAddress.TryParse(connsDomain, out _) && !IsValidDomain(connsDomain))
			{
				paramErrors.Add("ConnsDomain must be a valid IP address or domain name");
			}

			// Port validation
			if (parameters.TryGetValue("GatewayPort", out var gwPort))
			{
				if (!int.TryParse(gwPort, out gatewayPort) || gatewayPort < 1 || gatewayPort > 65535)
				{
					paramErrors.Add("GatewayPort must be 1-65535");
				}
			}

			if (parameters.TryGetValue("ConnsPort", out var cPort))
			{
				if (!int.TryParse(cPort, out connsPort) || connsPort < 1 || connsPort > 65535)
				{
					paramErrors.Add("ConnsPort must be 1-65535");
				}
			}

			return fDetail;
		}

	}

}
