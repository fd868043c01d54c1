using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace KnownRemObjects.Serialization
{
	/// <summary>
	/// Turns an object into the bytes that a redirected call carries, and back.
	/// </summary>
	public static class BinarySerializer
	{
		public static byte[] Serialize(object graph)
		{
			MemoryStream stream = new MemoryStream();
			new BinaryFormatter().Serialize(stream, graph);
			return stream.ToArray();
		}

		public static object Deserialize(byte[] bytes)
		{
			return new BinaryFormatter().Deserialize(new MemoryStream(bytes));
		}
	}
}
