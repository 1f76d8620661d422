/*
 * Sends files to and from an HTTP endpoint by posting small JSON requests whose Action field is
 * "put", "get" or "delete". A single static HttpClient carries every request. Upload reads the
 * whole file, base64-encodes it and expects a JSON reply with an "id" field. Download and delete
 * address a stored item by that id. Upload reports failures through HandlePutError and returns
 * null, while download and delete print to stderr and rethrow.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using NorveRa;

namespace TalvaRel
{
	public class BlobUploader
	{
		/// <summary>
		/// Shared by all three methods, so the 300-second timeout applies to every request,
		/// including large uploads.
		/// </summary>
		private static readonly HttpClient httpClient;
		static BlobUploader()
		{
			var handler = new HttpClientHandler();
			httpClient = new HttpClient(handler)
			{
				Timeout = TimeSpan.FromSeconds(300) // Set timeout as required
			};
		}

		/// <summary>
		/// Only a missing file throws. Any failure after that check ends in a log entry and a null
		/// return, so callers must check for null.
		/// </summary>
		public static async Task<string> UploadFileToAzureFunctionAsync(string filePath, string functionUrl, string? guid = null)
		{
			if (!File.Exists(filePath))
			{
				throw new FileNotFoundException("File not found.", filePath);
			}


			// Read file bytes
			byte[] bytes = await File.ReadAllBytesAsync(filePath);
			// The whole file is held in memory, and base64 grows it by about 4/3. For example, a 3
			// MB file becomes roughly 4 MB of JSON text.
			var base64 = Convert.ToBase64String(bytes);

			// Extract the file name without path
			var fileName = Path.GetFileName(filePath);

			// Id is the bare file name, so files with the same name in different folders send the
			// same Id. SetGuid stays null when no guid is passed.
			var request = new BlobRequest
			{
				Action = "put",
				Id = fileName,
				Data = base64,
				SetGuid = guid
			};

			// Serialize to JSON
			var jsonRequest = JsonSerializer.Serialize(request);

			var content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");

			try
			{
				HttpResponseMessage response = await httpClient.PostAsync(functionUrl, content);

				if (!response.IsSuccessStatusCode)
				{
					var errorMessage = await response.Content.ReadAsStringAsync();
					HandlePutError(new Exception($"Upload failed. Status: {response.StatusCode}. Message: {errorMessage}"));
					return null;
				}

				var result = await response.Content.ReadAsStringAsync();
				using (JsonDocument document = JsonDocument.Parse(result))
				{
					if (document.RootElement.TryGetProperty("id", out JsonElement idElement))
					{
						// This throw is caught by the general catch below, so a null id also ends
						// as a logged null return.
						return idElement.GetString() ?? throw new Exception("Response did not contain an ID.");
					}
					else
					{
						HandlePutError(new HttpRequestException("Invalid response format."));
						return null;
					}
				}
			}
			catch (HttpRequestException httpEx)
			{
				HandlePutError(httpEx);
				return null;
			}
			catch (Exception ex)
			{
				HandlePutError(ex);
				return null;
			}
		}

		/// <summary>
		/// Writes to both stderr and Serilog; the upload caller itself sees only null.
		/// </summary>
		private static void HandlePutError(Exception ex)
		{
			Console.Error.WriteLine("An error occurred: " + ex.Message);
			Serilog.Log.Error(ex, "BlobUploader: UploadFileToAzureFunctionAsync failed.");
		}


		/// <summary>
		/// Returns FilePath once the response body has been written there. Unlike upload, it
		/// rethrows every failure after printing it.
		/// </summary>
		public static async Task<string> DownloadFileFromAzureFunctionAsync(string guid, string FilePath, string functionUrl)
		{
			if (string.IsNullOrEmpty(guid))
			{
				throw new ArgumentException("GUID cannot be null or empty.", nameof(guid));
			}

			if (string.IsNullOrEmpty(FilePath))
			{
				throw new ArgumentException("File path cannot be null or empty.", nameof(FilePath));
			}

			if (string.IsNullOrEmpty(functionUrl))
			{
				throw new ArgumentException("Function URL cannot be null or empty.", nameof(functionUrl));
			}

			var request = new BlobRequest
			{
				Action = "get",
				Id = guid
			};

			// Serialize the request
			var jsonRequest = JsonSerializer.Serialize(request);

			var content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");

			try
			{
				HttpResponseMessage response = await httpClient.PostAsync(functionUrl, content);

				if (!response.IsSuccessStatusCode)
				{
					var errorMessage = await response.Content.ReadAsStringAsync();
					throw new Exception($"Download failed. Status: {response.StatusCode}. Message: {errorMessage}");
				}

				// Save the file to the specified path
				byte[] fileBytes = await response.Content.ReadAsByteArrayAsync();
				// The response body bytes are written unchanged, replacing any existing file at
				// FilePath.
				await File.WriteAllBytesAsync(FilePath, fileBytes);

				return FilePath;
			}
			catch (HttpRequestException httpEx)
			{
				Console.Error.WriteLine("HTTP Request error: " + httpEx.Message);
				throw;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("An error occurred: " + ex.Message);
				throw;
			}
		}

		/// <summary>
		/// There is no argument check here. A non-success status becomes an exception that the
		/// general catch prints and rethrows.
		/// </summary>
		public static async Task DeleteFileFromAzureFunctionAsync(string guid, string functionUrl)
		{

			var request = new BlobRequest
			{
				Action = "delete",
				Id = guid
			};

			// Serialize the request
			var jsonRequest = JsonSerializer.Serialize(request);

			var content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");

			try
			{
				HttpResponseMessage response = await httpClient.PostAsync(functionUrl, content);

				if (!response.IsSuccessStatusCode)
				{
					var errorMessage = await response.Content.ReadAsStringAsync();
					throw new Exception($"Delete failed. Status: {response.StatusCode}. Message: {errorMessage}");
				}
			}
			catch (HttpRequestException httpEx)
			{
				Console.Error.WriteLine("HTTP Request error: " + httpEx.Message);
				throw;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("An error occurred: " + ex.Message);
				throw;
			}
		}
	}
}
