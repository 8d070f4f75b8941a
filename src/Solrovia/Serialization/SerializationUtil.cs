using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Solrovia.Serialization
{
	public static class SerializationUtil
	{
		public static byte[] SerializeToByteArrayUsingBinaryFormatter(object value)
		{
			using (var stream = new MemoryStream())
			{
				new BinaryFormatter().Serialize(stream, value);
				return stream.ToArray();
			}
		}

		public static T DeserializeFromByteArrayUsingBinaryFormatter<T>(byte[] bytes)
		{
			using (var stream = new MemoryStream(bytes))
			{
				return (T)new BinaryFormatter().Deserialize(stream);
			}
		}
	}
}
