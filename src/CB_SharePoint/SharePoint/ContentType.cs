/*
 * Holds a content type's display name and ID and saves or restores them as a version number
 * followed by Name, then Id; ToString gives the name for display.
 */
using GALRANIA.Common;

namespace CB_SharePoint.SharePoint
{
	public class ContentType
	{
		private const int BinarySerializationVersion = 0;

		internal readonly string Id;
		internal readonly string Name;

		internal ContentType() : this("", "")
		{
		}

		internal ContentType(string name, string id)
		{
			Name = name;
			Id = id;
		}

		/// <summary>
		/// Reads the fields in the same order Serialize writes them; any version other than 0
		/// throws.
		/// </summary>
		public ContentType(Deserializer reader)
		{
			int version = reader.ReadInt32();

			if (version == 0)
			{
				Name = reader.ReadString();
				Id = reader.ReadString();
				return;
			}

			throw new System.Exception("Deserialization: Unexpected version.");
		}

		internal void Serialize(Serializer writer)
		{
			writer.Write(BinarySerializationVersion);
			writer.Write(Name);
			writer.Write(Id);
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
