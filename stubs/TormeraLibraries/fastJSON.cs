// Stand-in for fastJSON, which no registry here serves: the serializer instance that the server API
// uses, handing the work on to Newtonsoft.Json.
using System;
using TormeraComponents;

namespace fastJSON
{
	public class JSON : IJson
	{
		public static JSON Instance { get; } = new JSON();

		public String ToJSON(object value)
		{
			return Newtonsoft.Json.JsonConvert.SerializeObject(value);
		}
	}
}
