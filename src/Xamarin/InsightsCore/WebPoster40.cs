using System;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
	class WebPoster40 : IWebPoster
	{
		public void WebPostBlob (string host, string apiKey, ApiBlob blob)
		{
			WebPostString(host + blob.GetApiPath(apiKey), blob.DataString, WebPosterCompression.GZip);
		}

		static Task<WebResponse> Submit(WebRequest request, string json, WebPosterCompression compressionType = WebPosterCompression.None)
		{
			return Task.Factory.StartNew(() => {
				if (request.Method != "GET") {
					using(var stream = Task.Factory.FromAsync<Stream>(request.BeginGetRequestStream, request.EndGetRequestStream, null).Result) {
						WriteStringToStream(stream, json, compressionType);
					}
				}

				return Task.Factory.FromAsync<WebResponse>(request.BeginGetResponse, response => request.EndGetResponse(response), null).Result;
			});
		}

		public void WebPostString (string endpoint, string json, WebPosterCompression compressionType = WebPosterCompression.GZip)
		{
			var request = WebRequest.Create (endpoint) as HttpWebRequest;
			request.Method = "POST";

			if (!Device.PlatformServices.IsCompressedStreamSupported()) {
				compressionType = WebPosterCompression.None;
			}

			switch (compressionType) {
			case WebPosterCompression.None:
				request.ContentType = "application/json";
				break;
			case WebPosterCompression.GZip:
				request.ContentType = "application/x-gzip";
				break;
			}

			var response = Submit (request, json, compressionType);
			response.Wait();

			var webResponse = response.Result;
			Device.PlatformServices.LogDebug ("response headers: " + webResponse.Headers);
			webResponse.Dispose ();
		}

		public IDictionary<string, string> TestPing (string host)
		{
			Device.PlatformServices.LogDebug("Trying ping: " + host + "/ping");
			try {				
				var request = WebRequest.Create (host + "/ping") as HttpWebRequest;
				if (request == null)
					return new Dictionary<string, string> ();
				request.Method = "GET";
				var response = Submit(request, "", WebPosterCompression.None);
				response.Wait ();
				var webResponse = response.Result;
				
				var dictionary = new Dictionary<string, string> ();
				var headers = webResponse.Headers;
				foreach (var header in headers.AllKeys) {
					dictionary [header] = headers [header];
				}
				return dictionary;

			} catch (AggregateException ex) when (ex.GetBaseException() is WebException) {
				// this usually only means they don't have their project key in settings
				return new Dictionary<string, string> ();
			}
		}

		private static void WriteStringToStream(Stream stream, string content, WebPosterCompression compressionType)
		{
			switch (compressionType) {
			case WebPosterCompression.None:
				var bytes = new UTF8Encoding().GetBytes(content);
				stream.Write(bytes, 0, bytes.Length);
				stream.Flush();
				break;

			case WebPosterCompression.GZip:
				var rawBytes = Encoding.UTF8.GetBytes(content);

				using (var compressor = Device.PlatformServices.GetCompressedStream (stream, CompressionMode.Compress)) {
					compressor.Write (rawBytes, 0, rawBytes.Length);
				}
				break;

			default:
				throw new Exception ("Unknown compressionType: " + compressionType);
			}
		}
	}
}
