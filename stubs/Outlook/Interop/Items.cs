// Stand-in for the Outlook interop: a folder's item collection. 1-based; Sort and Restrict give the
// order and the subset of this same object; it follows the folder's changes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Outlook
{
	public abstract class _Items : IEnumerable
	{
		private readonly MAPIFolder _folder;
		private readonly Func<StandInItem, bool> _filter;
		private string[] _sortBy;
		private bool _descending;
		private List<StandInItem> _view;
		private int _version = -1;

		internal _Items(MAPIFolder folder, Func<StandInItem, bool> filter) { _folder = folder; _filter = filter; }

		private List<StandInItem> View
		{
			get
			{
				if (_view == null || _version != _folder.Version)
				{
					IEnumerable<StandInItem> items = _folder.ItemList.ToList();
					// Sorted by start with IncludeRecurrences, a recurring series shows as its occurrences.
					if (IncludeRecurrences && _sortBy != null && _sortBy[0].Equals("Start", StringComparison.OrdinalIgnoreCase))
						items = items.SelectMany(i => i is _AppointmentItem a && a.Pattern != null ? a.Occurrences() : new[] { i });
					items = items.Where(i => _filter == null || _filter(i));
					if (_sortBy != null)
					{
						var comparer = Comparer<object>.Create(Filter.Compare);
						IOrderedEnumerable<StandInItem> sorted = null;
						foreach (string p in _sortBy)
						{
							string name = p;
							Func<StandInItem, object> key = i => Filter.Value(i, name);
							sorted = sorted == null ? (_descending ? items.OrderByDescending(key, comparer) : items.OrderBy(key, comparer)) : (_descending ? sorted.ThenByDescending(key, comparer) : sorted.ThenBy(key, comparer));
						}
						items = sorted;
					}
					_view = items.ToList();
					_version = _folder.Version;
				}
				return _view;
			}
		}

		/// <summary>
		/// With IncludeRecurrences on, this counts the expanded occurrences, whereas Outlook's
		/// Count gives no valid number in that case.
		/// </summary>
		public int Count { get { return View.Count; } }
		/// <summary>
		/// Only a number works here, because the index goes through Convert.ToInt32. Outlook also
		/// accepts a value matched against the items' default property.
		/// </summary>
		public object this[object Index] { get { return View[Convert.ToInt32(Index) - 1]; } }
		private bool _includeRecurrences;
		public bool IncludeRecurrences { get { return _includeRecurrences; } set { _includeRecurrences = value; _view = null; } }
		public MAPIFolder Parent { get { return _folder; } }
		public Application Application { get { return Application.Running; } }

		/// <summary>A new unsaved item of the given message class (or OlItemType) in this folder.</summary>
		public object Add(object Type = null)
		{
			string mc = Type is string s ? s : Type != null ? MessageClassOf((OlItemType)Convert.ToInt32(Type)) : MessageClassOf(_folder.DefaultItemType);
			StandInItem item = StandInItem.Create(mc);
			item.Folder = _folder;
			if (item is _AppointmentItem a)
			{
				DateTime now = DateTime.Now;
				a.Start = now.Date.AddHours(now.Hour).AddMinutes(now.Minute < 30 ? 30 : 60);
			}
			return item;
		}

		internal static string MessageClassOf(OlItemType type)
		{
			switch (type)
			{
				case OlItemType.olAppointmentItem: return "IPM.Appointment";
				case OlItemType.olContactItem: return "IPM.Contact";
				case OlItemType.olTaskItem: return "IPM.Task";
				case OlItemType.olNoteItem: return "IPM.StickyNote";
				case OlItemType.olDistributionListItem: return "IPM.DistList";
				default: return "IPM.Note";
			}
		}

		/// <summary>Orders this collection by the bracketed properties named (one or more).</summary>
		public void Sort(string Property, object Descending = null)
		{
			var names = Regex.Matches(Property, @"\[([^\]]+)\]").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
			_sortBy = names.Length > 0 ? names : new[] { Property.Trim() };
			_descending = Descending != null && Descending != System.Type.Missing && Convert.ToBoolean(Descending);
			_view = null;
		}

		/// <summary>The items of this collection that match the filter, in this order.</summary>
		public Items Restrict(string Filter)
		{
			Func<StandInItem, bool> f = Outlook.Filter.Parse(Filter);
			var items = new Items(_folder, i => (_filter == null || _filter(i)) && f(i));
			items._sortBy = _sortBy;
			items._descending = _descending;
			items.IncludeRecurrences = IncludeRecurrences;
			return items;
		}

		public object Find(string Filter) { return View.FirstOrDefault(Outlook.Filter.Parse(Filter)); }

		public object GetLast() { return View.LastOrDefault(); }

		public void Remove(int Index) { ((StandInItem)this[Index]).Delete(); }

		public IEnumerator GetEnumerator() { return View.ToList().GetEnumerator(); }
	}

	public class Items : _Items
	{
		internal Items(MAPIFolder folder, Func<StandInItem, bool> filter = null) : base(folder, filter) { }
	}
}
