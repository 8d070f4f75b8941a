/*
 * Converts objects to and from byte arrays with BinaryFormatter. Deserialization goes through a
 * binder that admits only types assignable to T, plus the dictionary type behind Exception.Data
 * and its nested types, and throws SerializationException for anything else.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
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
				return (T)new BinaryFormatter { Binder = new TypeBinder<T>() }.Deserialize(stream);
			}
		}

		// Binds only types assignable to T, and the dictionary that holds an exception's Data
		private class TypeBinder<T> : SerializationBinder
		{
			/// <summary>
			/// The Data dictionary's concrete type is read at runtime from a fresh exception.
			/// </summary>
			private static readonly Type dataType = new Exception().Data.GetType();

			public override Type BindToType(string assemblyName, string typeName)
			{
				Type type = Type.GetType(typeName + ", " + assemblyName);
				// An unresolvable name gives null and is refused too; DeclaringType admits types
				// nested in the Data dictionary.
				if (type != null && (typeof(T).IsAssignableFrom(type) || type == dataType || type.DeclaringType == dataType))
					return type;
				throw new SerializationException("Type not allowed: " + typeName);
			}
		}
	}
}
