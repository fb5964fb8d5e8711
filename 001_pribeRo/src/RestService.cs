/*
 * Fetches chart points for one device signal and time range from a REST service whose host and
 * port come from stored settings. The constructor loads settings record 1, and each GetDataAsync
 * call rebuilds the URL from it, posts the date range as JSON and deserializes the reply.
 * Non-success responses and exceptions both yield null.
 */
using pribeRo;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace pribeRo.Services
{
	class RestService
    {
		HttpClient client;
		private static string RestUrl = "http://10.10.1.61:60054/api/";
		/// <summary>
		/// Static, so each new RestService overwrites the settings that every instance reads.
		/// </summary>
		static Settings settings;
		public RestService()
		{
			client = new HttpClient();
			settings = App.Db.GetSettings(1);
			client.MaxResponseContentBufferSize = 256000;
		}
		public async Task<List<ChartData>> GetDataAsync(string serialNumber, string signalId, string dateTimeFrom, string dateTimeUntil)
		{
			try
			{
				// The request below uses this rebuilt URL even after BaseAddress was fixed by an
				// earlier call.
				RestUrl = "http://" + settings.RESTServerIP + ":" + settings.RESTServerPort + "/api/";
				// The client takes its address, headers and buffer size only before its first request.
				if (client.BaseAddress == null)
				{
				client.BaseAddress = new Uri(RestUrl);
				client.DefaultRequestHeaders
			  .Accept
			  .Add(new MediaTypeWithQualityHeaderValue("application/json"));//ACCEPT header
				client.MaxResponseContentBufferSize = 5242880;
				}
				var request = new HttpRequestMessage()
				{
					RequestUri = new Uri(RestUrl + "Temperature" + "?serialNumber=" + serialNumber + "&signalId=" + signalId),
					Method = HttpMethod.Post,
				};
				// The date strings are inserted into the JSON text as given, without quoting or
				// reformatting.
				request.Content = new StringContent("{\"userName\":\"demo.user\",\"password\":\"PASSWORD_PLACEHOLDER\", \"dateTimeFrom\":\"" + dateTimeFrom + "\", \"dateTimeUntil\":\"" + dateTimeUntil + "\"}", Encoding.UTF8, "application/json");
				var response = await client.SendAsync(request);
				if (response.IsSuccessStatusCode)
				{
					var content = await response.Content.ReadAsStringAsync();
					return JsonConvert.DeserializeObject<List<ChartData>>(content);
				}
				else
				{
					return null;
				}
			}
			catch(Exception e)
			{
				return null;
			}
			
		}
	}
}
