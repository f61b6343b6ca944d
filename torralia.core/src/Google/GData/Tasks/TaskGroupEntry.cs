/*
 * Holds one task list as read from or written to XML under the root element "lists". It carries an
 * id, a name, a type string and a numeric last-modified value, each exposed through a property
 * mapped to a lowercase element.
 */
using System;
using Google.GData.Client;
using Google.GData.Extensions;
using Google.GData.Documents;
using System.Xml.Serialization;

#region New Subkind schema
namespace Google.GData.Tasks
{
	[XmlRoot("lists")]
	public class TaskGroupEntry
	{
		private long _lastModified;
		private string _type;
		private string _name;
		/// <summary>
		/// _id starts as an empty string, so id reads "" rather than null until a caller assigns
		/// it; the other fields start at their type defaults.
		/// </summary>
		private string _id = "";

		public TaskGroupEntry()
		{

		}

		[XmlElement("id")]
		public string id
		{
			get
			{
				return _id;
			}
			set
			{
				_id = value;
			}
		}

		[XmlElement("last_modified")]
		public long LastModified
		{
			get
			{
				return _lastModified;
			}
			set
			{
				_lastModified = value;
			}
		}

		[XmlElement("type")]
		public string Type
		{
			get
			{
				return _type;
			}
			set
			{
				_type = value;
			}
		}

		[XmlElement("name")]
		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				_name = value;
			}
		}
	}
}
#endregion
