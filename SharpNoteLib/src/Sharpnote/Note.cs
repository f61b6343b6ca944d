using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Sharpnote
{
	/// <summary>
	/// A note as the Note bucket stores it. Id and Version travel outside the note's data.
	/// </summary>
	public class Note
	{
		[JsonIgnore]
		public string Id { get; set; }

		[JsonIgnore]
		public int Version { get; set; }

		[JsonProperty("content")]
		public string Content { get; set; }

		[JsonProperty("tags")]
		public List<string> Tags { get; set; } = new List<string>();

		[JsonProperty("deleted")]
		public bool Deleted { get; set; }

		/// <summary>
		/// Seconds since the Unix epoch, as the service stores modificationDate.
		/// </summary>
		[JsonProperty("modificationDate")]
		private double? ModificationDate
		{
			get { return Modified.HasValue ? Modified.Value.ToUnixTimeMilliseconds() / 1000.0 : (double?)null; }
			set { Modified = value.HasValue ? DateTimeOffset.FromUnixTimeMilliseconds((long)(value.Value * 1000)).ToLocalTime() : (DateTimeOffset?)null; }
		}

		/// <summary>
		/// In local time, as the callers read its DateTime.
		/// </summary>
		[JsonIgnore]
		public DateTimeOffset? Modified { get; set; }
	}
}
