/*
 * Converts objects to and from UTF-8 JSON with DataContractJsonSerializer; Serialize uses the
 * runtime type, so a derived object writes its own members.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace TorveTia
{
	public static class JsonUtility
	{
		public static string Serialize(object graph)
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				DataContractJsonSerializer serializer = new DataContractJsonSerializer(graph.GetType());
				serializer.WriteObject(memoryStream, graph);
				return Encoding.UTF8.GetString(memoryStream.ToArray());
			}
		}

		public static T Deserialize<T>(string message)
		{
			using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(message)))
			{
				// Reads dictionaries from plain JSON objects such as {"a":1} rather than from
				// arrays of Key/Value pairs.
				DataContractJsonSerializerSettings settings = new DataContractJsonSerializerSettings
				{
					UseSimpleDictionaryFormat = true
				};
				return (T)new DataContractJsonSerializer(typeof(T), settings).ReadObject(stream);
			}
		}
	}
}
