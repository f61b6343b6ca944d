/*
 * Pairs a display name with any value; ToString yields the name, while Value and StringValue
 * return the stored value.
 */
using System.Windows.Forms;

namespace torralia.core
{
	public class ListItem  {
		private object _value;
		private string _name;
		public ListItem(string name,object value) {
			_value=value;
			_name=name;
		}
		public ListItem(string name,string value) {
			_value=value;
			_name=name;
		}

		public override string ToString() { return _name; }
		/// <summary>
		/// A null value gives null here rather than an empty string.
		/// </summary>
		public string StringValue { get { if (_value==null) return null; return _value.ToString(); } }
		public object Value { get { return _value; } }
	}
}
