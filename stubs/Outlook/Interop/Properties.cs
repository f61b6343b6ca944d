// Stand-in for the Outlook interop: user properties, item properties, attachments, recipients and
// the small objects items hand out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Office.Interop.Outlook
{
	[JsonObject(MemberSerialization.OptIn)]
	public class UserProperty
	{
		internal List<UserProperty> Owner;
		[JsonProperty] public string Name { get; internal set; }
		[JsonProperty] public OlUserPropertyType Type { get; internal set; }
		[JsonProperty("Value")] internal JToken Raw;
		public bool IsUserProperty { get { return true; } }

		/// <summary>Typed as the property is: keywords are a string array, yes/no a bool, integers an int.</summary>
		public object Value
		{
			get
			{
				if (Raw == null || Raw.Type == JTokenType.Null) return Type == OlUserPropertyType.olText ? "" : null;
				switch (Type)
				{
					case OlUserPropertyType.olKeywords: return Raw.Type == JTokenType.Array ? Raw.ToObject<string[]>() : new[] { (string)Raw };
					case OlUserPropertyType.olYesNo: return Raw.ToObject<bool>();
					case OlUserPropertyType.olInteger: return Raw.ToObject<int>();
					case OlUserPropertyType.olNumber: case OlUserPropertyType.olCurrency: case OlUserPropertyType.olPercent: return Raw.ToObject<double>();
					case OlUserPropertyType.olDateTime: return Raw.ToObject<DateTime>();
					default: return Raw.ToObject<string>();
				}
			}
			set { Raw = value == null ? JValue.CreateNull() : JToken.FromObject(value); }
		}

		public void Delete() { Owner.Remove(this); }
	}

	public class UserProperties : IEnumerable
	{
		private readonly StandInItem _item;
		internal UserProperties(StandInItem item) { _item = item; }
		public int Count { get { return _item.UserProps.Count; } }

		/// <summary>By 1-based index or by name; null when no property has the name.</summary>
		public UserProperty this[object Index]
		{
			get
			{
				UserProperty p = Index is string name ? _item.UserProps.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase)) : _item.UserProps[Convert.ToInt32(Index) - 1];
				if (p != null) p.Owner = _item.UserProps;
				return p;
			}
		}

		public UserProperty Find(string Name, object Custom = null) { return this[Name]; }

		public UserProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields = null, object DisplayFormat = null)
		{
			UserProperty p = this[Name];
			if (p == null) _item.UserProps.Add(p = new UserProperty { Name = Name, Type = Type, Owner = _item.UserProps });
			// Only an explicit true adds the folder field here. In Outlook the argument defaults
			// to True, so leaving it out also adds the field.
			if (AddToFolderFields is bool add && add && _item.Folder != null && _item.Folder.UserDefinedProperties.Find(Name) == null)
				_item.Folder.UserDefinedProperties.Add(Name, Type, null, null);
			return p;
		}

		public void Remove(int Index) { _item.UserProps.RemoveAt(Index - 1); }

		public IEnumerator GetEnumerator() { return _item.UserProps.Select(p => { p.Owner = _item.UserProps; return p; }).ToList().GetEnumerator(); }
	}

	/// <summary>A built-in field (read and written through the item's property of that name) or a user property.</summary>
	public class ItemProperty
	{
		private readonly StandInItem _item;
		private readonly PropertyInfo _builtIn;
		private readonly UserProperty _user;
		internal ItemProperty(StandInItem item, PropertyInfo builtIn, UserProperty user) { _item = item; _builtIn = builtIn; _user = user; }

		public string Name { get { return _builtIn != null ? _builtIn.Name : _user.Name; } }
		public bool IsUserProperty { get { return _user != null; } }
		public OlUserPropertyType Type
		{
			get
			{
				if (_user != null) return _user.Type;
				Type t = _builtIn.PropertyType;
				return t == typeof(bool) ? OlUserPropertyType.olYesNo : t == typeof(DateTime) ? OlUserPropertyType.olDateTime : t == typeof(int) || t.IsEnum ? OlUserPropertyType.olInteger : t == typeof(double) ? OlUserPropertyType.olNumber : OlUserPropertyType.olText;
			}
		}
		public object Value
		{
			get { return _user != null ? _user.Value : _builtIn.GetValue(_item, null); }
			set
			{
				if (_user != null) _user.Value = value;
				else if (_builtIn.CanWrite && _builtIn.GetSetMethod() != null) _builtIn.SetValue(_item, value == null || _builtIn.PropertyType.IsInstanceOfType(value) ? value : _builtIn.PropertyType.IsEnum ? Enum.ToObject(_builtIn.PropertyType, value) : Convert.ChangeType(value, _builtIn.PropertyType), null);
				else throw new InvalidOperationException("The property \"" + Name + "\" is read-only.");
			}
		}

		public void Delete()
		{
			if (_user == null) throw new InvalidOperationException("A built-in property cannot be deleted.");
			_item.UserProps.Remove(_user);
		}
	}

	public class ItemProperties : IEnumerable
	{
		private static readonly Type[] Simple = { typeof(string), typeof(DateTime), typeof(bool), typeof(int), typeof(double) };
		private readonly StandInItem _item;
		internal ItemProperties(StandInItem item) { _item = item; }

		private List<ItemProperty> All()
		{
			var list = _item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
				.Where(p => p.GetIndexParameters().Length == 0 && (Simple.Contains(p.PropertyType) || p.PropertyType.IsEnum))
				.Select(p => new ItemProperty(_item, p, null)).ToList();
			list.AddRange(_item.UserProps.Select(u => new ItemProperty(_item, null, u)));
			return list;
		}

		public int Count { get { return All().Count; } }
		public ItemProperty this[object Index] { get { return Index is string name ? All().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) : All()[Convert.ToInt32(Index) - 1]; } }

		public ItemProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields = null, object DisplayFormat = null)
		{
			new UserProperties(_item).Add(Name, Type, AddToFolderFields, DisplayFormat);
			return this[Name];
		}

		public void Remove(int Index) { this[Index].Delete(); }
		public IEnumerator GetEnumerator() { return All().GetEnumerator(); }
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class UserDefinedProperty
	{
		[JsonProperty] public string Name { get; internal set; }
		[JsonProperty] public OlUserPropertyType Type { get; internal set; }
	}

	public class UserDefinedProperties : IEnumerable
	{
		private readonly List<UserDefinedProperty> _list;
		internal UserDefinedProperties(List<UserDefinedProperty> list) { _list = list; }
		public int Count { get { return _list.Count; } }
		public UserDefinedProperty this[object Index] { get { return Index is string n ? Find(n) : _list[Convert.ToInt32(Index) - 1]; } }

		/// <summary>Null when the folder has no field of that name.</summary>
		public UserDefinedProperty Find(string Name) { return _list.FirstOrDefault(p => string.Equals(p.Name, Name, StringComparison.OrdinalIgnoreCase)); }

		public UserDefinedProperty Add(string Name, OlUserPropertyType Type, object DisplayFormat = null, object Formula = null)
		{
			UserDefinedProperty p = Find(Name);
			if (p == null) _list.Add(p = new UserDefinedProperty { Name = Name, Type = Type });
			return p;
		}

		public IEnumerator GetEnumerator() { return _list.ToList().GetEnumerator(); }
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class Attachment
	{
		internal const string ContactPicture = "ContactPicture.jpg";
		internal List<Attachment> Owner;
		[JsonProperty] public string FileName { get; internal set; }
		[JsonProperty] public OlAttachmentType Type { get; internal set; } = OlAttachmentType.olByValue;
		[JsonProperty] internal byte[] Data;
		public int Size { get { return Data == null ? 0 : Data.Length; } }
		public void SaveAsFile(string Path) { System.IO.File.WriteAllBytes(Path, Data ?? new byte[0]); }
		public void Delete() { Owner.Remove(this); }
	}

	public class Attachments : IEnumerable
	{
		private readonly List<Attachment> _list;
		internal Attachments(List<Attachment> list) { _list = list; foreach (Attachment a in list) a.Owner = list; }
		public int Count { get { return _list.Count; } }
		public Attachment this[object Index] { get { return Index is string n ? _list.First(a => a.FileName == n) : _list[Convert.ToInt32(Index) - 1]; } }

		/// <summary>Attaches a copy of the file at Source.</summary>
		public Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null)
		{
			// Source must be a file path here. Outlook also accepts an Outlook item, which this
			// cast rejects.
			string path = (string)Source;
			var a = new Attachment { FileName = DisplayName as string ?? System.IO.Path.GetFileName(path), Type = Type is OlAttachmentType t ? t : OlAttachmentType.olByValue, Data = System.IO.File.ReadAllBytes(path), Owner = _list };
			_list.Add(a);
			return a;
		}

		public void Remove(int Index) { _list.RemoveAt(Index - 1); }
		public IEnumerator GetEnumerator() { return _list.ToList().GetEnumerator(); }
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class Recipient
	{
		internal List<Recipient> Owner;
		[JsonProperty] public string Name { get; internal set; }
		[JsonProperty] public string Address { get; internal set; }
		[JsonProperty] public int Type { get; set; } = (int)OlMeetingRecipientType.olRequired;
		[JsonProperty] public OlResponseStatus MeetingResponseStatus { get; internal set; } = OlResponseStatus.olResponseNone;
		[JsonProperty] public bool Resolved { get; internal set; }

		/// <summary>Stable per address, with no '_'.</summary>
		public string EntryID { get { return "00000000812B1FA4BEA310199D6E00DD010F5402" + BitConverter.ToString(System.Text.Encoding.UTF8.GetBytes((Address ?? Name ?? "").ToLowerInvariant())).Replace("-", ""); } }
		public AddressEntry AddressEntry { get { return new AddressEntry { Name = Name, Address = Address }; } }

		/// <summary>An SMTP address resolves as it is; a name resolves through the contacts' e-mail addresses.</summary>
		public bool Resolve()
		{
			// This stub matches a name only against the contacts' full names and their
			// Email1Address. Outlook resolves against the address lists of the session.
			if (string.IsNullOrEmpty(Address) || !Address.Contains("@"))
			{
				_ContactItem c = Application.Running.Store.Contacts().FirstOrDefault(x => string.Equals(x.FullName, Name, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(x.Email1Address));
				if (c != null) Address = c.Email1Address;
			}
			if (string.IsNullOrEmpty(Name)) Name = Address;
			Resolved = Address != null && Address.Contains("@");
			return Resolved;
		}

		public void Delete() { Owner?.Remove(this); }
	}

	public class Recipients : IEnumerable
	{
		private readonly List<Recipient> _list;
		internal Recipients(List<Recipient> list) { _list = list; foreach (Recipient r in list) r.Owner = list; }
		public int Count { get { return _list.Count; } }
		/// <summary>
		/// Only a number works here. Outlook also accepts the recipient's name.
		/// </summary>
		public Recipient this[object Index] { get { return _list[Convert.ToInt32(Index) - 1]; } }

		public Recipient Add(string Name)
		{
			var r = new Recipient { Name = Name, Address = Name != null && Name.Contains("@") ? Name : null, Owner = _list };
			_list.Add(r);
			return r;
		}

		public bool ResolveAll() { return _list.All(r => r.Resolved || r.Resolve()); }
		public void Remove(int Index) { _list.RemoveAt(Index - 1); }
		public IEnumerator GetEnumerator() { return _list.ToList().GetEnumerator(); }
	}

	public class AddressEntry
	{
		public string Name { get; internal set; }
		public string Address { get; internal set; }
	}

	/// <summary>A time zone by its Windows ID, as Outlook names them (zone data through TimeZoneConverter).</summary>
	public class TimeZone
	{
		internal TimeZone(string id) { ID = id; }
		public string ID { get; private set; }
		public string Name { get { return ID; } }
		internal static string Local { get { string id; return TimeZoneConverter.TZConvert.TryIanaToWindows(TimeZoneInfo.Local.Id, out id) ? id : TimeZoneInfo.Local.Id; } }

		internal DateTime FromLocal(DateTime local)
		{
			return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(local, DateTimeKind.Local), TimeZoneConverter.TZConvert.GetTimeZoneInfo(ID));
		}
	}

	public class TimeZones : IEnumerable
	{
		/// <summary>By Windows ID; an unknown zone throws as in Outlook.</summary>
		public TimeZone this[object Index] { get { TimeZoneConverter.TZConvert.GetTimeZoneInfo(Index.ToString()); return new TimeZone(Index.ToString()); } }
		public int Count { get { return TimeZoneConverter.TZConvert.KnownWindowsTimeZoneIds.Count; } }
		public IEnumerator GetEnumerator() { return TimeZoneConverter.TZConvert.KnownWindowsTimeZoneIds.Select(z => new TimeZone(z)).ToList().GetEnumerator(); }
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class Category
	{
		[JsonProperty] public string Name { get; set; }
		[JsonProperty] public OlCategoryColor Color { get; set; }
	}

	public class Categories : IEnumerable
	{
		private readonly List<Category> _list;
		internal Categories(List<Category> list) { _list = list; }
		public int Count { get { return _list.Count; } }
		public Category this[object Index] { get { return Index is string n ? _list.FirstOrDefault(c => c.Name == n) : _list[Convert.ToInt32(Index) - 1]; } }
		public Category Add(string Name, object Color = null, object ShortcutKey = null) { var c = new Category { Name = Name, Color = Color is OlCategoryColor k ? k : OlCategoryColor.olCategoryColorNone }; _list.Add(c); return c; }
		public IEnumerator GetEnumerator() { return _list.ToList().GetEnumerator(); }
	}

	// Objects the code only passes along.
	public class Account { public string DisplayName { get; set; } public string SmtpAddress { get; set; } }
	/// <summary>MAPI properties by schema name, kept with the item.</summary>
	public class PropertyAccessor
	{
		private readonly StandInItem _item;
		internal PropertyAccessor(StandInItem item) { _item = item; }
		public void SetProperty(string SchemaName, object Value) { _item.Props[SchemaName] = Value == null ? JValue.CreateNull() : JToken.FromObject(Value); }
	}
	public class Links : IEnumerable { public int Count { get { return 0; } } public IEnumerator GetEnumerator() { yield break; } }
	/// <summary>
	/// Always empty here. In Outlook a mail item's Actions holds its reply and forward actions.
	/// </summary>
	public class Actions : IEnumerable { public int Count { get { return 0; } } public IEnumerator GetEnumerator() { yield break; } }
	public class Conflicts : IEnumerable { public int Count { get { return 0; } } public IEnumerator GetEnumerator() { yield break; } }
	public class FormDescription { public string Name { get; set; } }
	public class Inspector { internal Inspector(object item) { CurrentItem = item; } public object CurrentItem { get; private set; } }
}
