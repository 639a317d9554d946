/*
 * Sends JSON to an HTTP endpoint through HttpClient, blocking on each asynchronous call.
 * WebPostStringReturnResponse turns the optional JSON into plain or gzip content via
 * CreateHttpContentForString. It passes that content to WebPostContentReturnResponse, which posts
 * it, or sends a GET when there is no content, and then vets the status code. TestPing uses the
 * no-content path against the host's ping path and returns the response headers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Xamarin.InsightsCore.States;
using System.Net;
using System.Text;
using System.Net.Http.Headers;

namespace Xamarin.InsightsCore
{
	class WebPoster45 : IWebPoster
	{
		#region IWebPoster implementation
		public void WebPostBlob (string host, string apiKey, ApiBlob blob)
		{
			WebPostString(host + blob.GetApiPath(apiKey), blob.DataString, WebPosterCompression.GZip);
		}

		public void WebPostString (string endpoint, string json, WebPosterCompression compressionType = WebPosterCompression.None)
		{
			var response = WebPostStringReturnResponse(endpoint, json, compressionType);
			// We need to ensure we get the entire response back so the request is complete.
			var task = response.Content.ReadAsStringAsync();
			task.Wait();
		}

		public IDictionary<string, string> TestPing (string host)
		{
			try {			
				var endpoint = string.Format("{0}/{1}", host, "ping");
				var response = WebPostStringReturnResponse (endpoint);

				var dictionary = new Dictionary<string, string> ();
				foreach (var kv in response.Headers) 
				{
					// Multiple values for one header are joined with no separator, so values "a"
					// and "b" become "ab".
					dictionary [kv.Key] = kv.Value.Aggregate((current, next) => current + next);
				}			
				return dictionary;

			} catch (Exception ex) {
				// this usually only means they don't have their project key in settings
				// but may mean the job is failing
				Device.PlatformServices.LogDebug (ex.Message);
				Device.PlatformServices.LogDebug (ex.ToString());

				return new Dictionary<string, string> ();
			}
		}
		#endregion
		
		#region Private Methods
		private static HttpResponseMessage WebPostContentReturnResponse(string endpoint, HttpContent content = null)
		{
			var client = new HttpClient ();
			HttpResponseMessage response;
			
			if (content != null) {   
				response = client.PostAsync (endpoint, content).Result;
			} else {
				response = client.GetAsync (endpoint).Result;
			}
			
			// 401 and 403 are logged but still returned, and 200, 202 and 404 are returned
			// silently. Any other status throws WebPostFailed, which TestPing catches and
			// WebPostString lets through.
			switch (response.StatusCode) {
			 	case HttpStatusCode.Unauthorized:
			 	case HttpStatusCode.Forbidden:
					Device.PlatformServices.LogDebug ("got bad status code: " + response.StatusCode);
					return response;
			 	case HttpStatusCode.OK:
			 	case HttpStatusCode.Accepted:
				case HttpStatusCode.NotFound:
					return response;
				default:
					throw new WebPostFailed(response.ToString());
			}
		}

		private static HttpContent CreateHttpContentForString(string data, WebPosterCompression compressionType)
		{
			switch (compressionType) {
				case WebPosterCompression.None:
					var content = new StringContent (data);
					content.Headers.ContentType = new MediaTypeHeaderValue ("application/json");
					return content;
				case WebPosterCompression.GZip:
					var bytes = Encoding.UTF8.GetBytes (data);
					var memo = new MemoryStream();
					var stream = Device.PlatformServices.GetCompressedStream (memo, CompressionMode.Compress);
					stream.Write(bytes, 0, bytes.Length);
					// The compressor is disposed only when it is a separate wrapper, which
					// completes its output into memo; the bytes are then copied into a fresh
					// stream for the content.
					if (stream != memo)
						stream.Dispose ();
					var streamContent = new StreamContent (new MemoryStream (memo.ToArray ()));
					streamContent.Headers.ContentType = new MediaTypeHeaderValue ("application/x-gzip");
					return streamContent;
				default:
					throw new Exception ("Unknown compressionType: " + compressionType);
			}
		}
		
		private HttpResponseMessage WebPostStringReturnResponse(string endpoint, string json = null, WebPosterCompression compressionType = WebPosterCompression.None)
		{
			HttpContent content = null;
			// A null json means no body, so the request becomes a GET; otherwise the same fallback
			// to uncompressed JSON applies when compressed streams are unsupported.
			if (json != null) {
				if (!Device.PlatformServices.IsCompressedStreamSupported()) {
					compressionType = WebPosterCompression.None;
				}
				content = CreateHttpContentForString (json, compressionType);
			}
			
			return WebPostContentReturnResponse(endpoint, content);
		}
		#endregion
	}
}
