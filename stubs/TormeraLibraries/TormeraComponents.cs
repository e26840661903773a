// Stand-in for the maker's library TormeraComponents: the JSON serializer that the server API uses
// and a plain client for the vendor's server API. The vendor's servers can't be had: nothing here
// answers the client, and a request that fails is dropped.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;

namespace TormeraComponents
{
	public interface IJson
	{
		String ToJSON(object value);
	}

	public static class Json
	{
		public static IJson Instance { get; set; }
	}
}

namespace TormeraComponents.TormeraServerAPI
{
	public static class DiscoveryAPI
	{
		static String discoveryHost;
		static String pathPrefix;
		static bool useHttps;

		// pathPrefix goes before every request's path; empty for none
		public static void InitializeDiscoveryAPI(String host, String prefix, bool https)
		{
			discoveryHost = host;
			pathPrefix = prefix;
			useHttps = https;
		}

		// the server that serves a functionality
		internal static String getServerUrl(String functionality)
		{
			return String.Format("{0}://{1}.{2}/{3}", useHttps ? "https" : "http", functionality, discoveryHost, pathPrefix);
		}
	}

	public class TormeraServerBaseAPI
	{
		static readonly HttpClient client = new HttpClient();

		readonly String functionality;
		readonly String path;
		readonly Dictionary<String, Object> parameters;
		readonly bool readResponse;

		TormeraServerBaseAPI(String functionality, String path, Dictionary<String, Object> parameters, bool readResponse)
		{
			this.functionality = functionality;
			this.path = path;
			this.parameters = parameters;
			this.readResponse = readResponse;
		}

		protected TormeraServerBaseAPI(TormeraServerBaseAPI apiBase)
			: this(apiBase.functionality, apiBase.path, apiBase.parameters, apiBase.readResponse) { }

		// describes a POST of the parameters to the functionality's server
		protected static TormeraServerBaseAPI POST(String functionality, String path, Dictionary<String, Object> parameters, bool readResponse)
		{
			return new TormeraServerBaseAPI(functionality, path, parameters, readResponse);
		}

		// sends the request; the server's answer when it was asked for, else null, and null on failure
		public String Request()
		{
			try
			{
				StringContent content = new StringContent(Json.Instance.ToJSON(parameters), Encoding.UTF8, "application/json");
				using (HttpResponseMessage response = client.PostAsync(DiscoveryAPI.getServerUrl(functionality) + path, content).Result)
					return readResponse ? response.Content.ReadAsStringAsync().Result : null;
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
