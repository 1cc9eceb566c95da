/*
 * Describes a SharePoint list by title, internal name and base type, and saves or restores its
 * name and ID as a version number followed by Name, then Id.
 */
using GALRANIA.Common;

namespace CB_SharePoint.SharePoint
{
	public class Library
	{
		private const int BinarySerializationVersion = 0;

		internal readonly string Id;
		internal readonly string Name;
		internal readonly ListBaseType BaseType;

		internal Library()
			: this("", "", ListBaseType.None)
		{
		}

		internal Library(string name, string id, ListBaseType baseType)
		{
			Name = name;
			Id = id;
			BaseType = baseType;
		}

		/// <summary>
		/// Reads back the fields Serialize writes, in the same order; a version other than 0
		/// throws.
		/// </summary>
		public Library(Deserializer reader)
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

		/// <summary>
		/// The numeric values match the BaseType attribute that the connector converts to this
		/// enum.
		/// </summary>
		public enum ListBaseType
		{
			None = -1,
			GenericList = 0,
			DocumentLibrary = 1,
			Unused = 2,
			DiscussionBoard = 3,
			Survey = 4,
			Issue = 5,
		};
	}
}
