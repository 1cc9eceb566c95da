using CB_SharePoint_3._3.SP.Copy;
using System;
using System.Xml;

namespace CB_SharePoint.SharePoint
{
	public class IndexField
	{
		internal readonly string Id;
		internal readonly string Name;
		internal readonly string InternalName;
		internal readonly string FieldType;

		/// <summary>
		/// Each of ID, DisplayName, Name and Type must be present, or reading Value throws.
		/// </summary>
		internal IndexField(XmlAttributeCollection attributes)
		{
			Id = attributes["ID"].Value;
			Name = attributes["DisplayName"].Value;
			InternalName = attributes["Name"].Value;
			FieldType = attributes["Type"].Value;

			// The parse only makes construction throw when the Type attribute is not a FieldType
			// name.
			Enum.Parse(typeof(FieldType), attributes["Type"].Value);
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
