/*
 * Wraps one Outlook task, mail or contact item behind a single task-shaped set of members, so
 * callers can read and write task fields without branching on the item kind. The constructors
 * store the item in one of three fields, and each member tests those fields and forwards to
 * whichever one is set, mapping task names such as DueDate and StartDate onto the Task* fields of
 * mail and contact items. For mail and contact items, completion is read from and written to the
 * completion date, where a year of 4501 marks an unfinished item. Members with no counterpart on
 * an item kind either return a default, drop the write, or throw NotImplementedException. Dispose
 * releases the wrapped COM object, and the finalizer calls it too.
 */
using System;
using torralia.core.utility;
using Marshal = System.Runtime.InteropServices.Marshal;
using OlImportance = Microsoft.Office.Interop.Outlook.OlImportance;
using OlSensitivity = Microsoft.Office.Interop.Outlook.OlSensitivity;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	/// <summary>
	///     Summary description for TaskItem.
	/// </summary>
	public class TaskItemEx : IDisposable
	{
		/// <summary>
		/// _contactItem, _mailItem and _taskItem hold the wrapped item. The object constructor sets
		/// exactly one of them and each typed constructor sets only its own, so at most one is
		/// non-null, and members choose the item kind by which field is set.
		/// </summary>
		private Outlook._ContactItem _contactItem;
		private Outlook._MailItem _mailItem;

		private Outlook._TaskItem _taskItem;

		/// <summary>
		/// Returns true for exactly the three interface types the object constructor accepts.
		/// Calling it first avoids the exception that constructor throws for any other object.
		/// </summary>
		public static bool IsSupposed(object item)
		{
			if (item is Outlook._TaskItem)
				return true;

			if (item is Outlook._MailItem)
				return true;

			if (item is Outlook._ContactItem)
				return true;

			return false;
		}

		/// <summary>
		/// Runs Dispose for a wrapper that was never disposed. Dispose calls GC.SuppressFinalize,
		/// so an explicitly disposed wrapper does not come through here.
		/// </summary>
		~TaskItemEx()
		{
			this.Dispose();
		}

		/// <summary>
		/// Tests the runtime COM type in the order task, mail, contact and stores the item in the
		/// matching field. Null or any other object fails every "is" test and reaches the throw.
		/// </summary>
		public TaskItemEx(object item)
		{
			if (item is Outlook._TaskItem)
			{
				_taskItem = item as Outlook._TaskItem;
				return;
			}

			if (item is Outlook._MailItem)
			{
				_mailItem = item as Outlook._MailItem;
				return;
			}

			if (item is Outlook._ContactItem)
			{
				_contactItem = item as Outlook._ContactItem;
				return;
			}

			throw new Exception();
		}


		/// <summary>
		/// The typed constructors store the argument without checks. Passing null leaves all three
		/// fields null, after which getters fall through to a default value or to
		/// NotImplementedException, and setters do nothing.
		/// </summary>
		public TaskItemEx(Outlook._ContactItem contactItem)
		{
			_contactItem = contactItem;
		}

		public TaskItemEx(Outlook._MailItem mailItem)
		{
			_mailItem = mailItem;
		}

		public TaskItemEx(Outlook._TaskItem taskItem)
		{
			_taskItem = taskItem;
		}


		/// <summary>
		/// True only for mail or contact items flagged as tasks. A wrapped task item returns false
		/// because no task branch is tested.
		/// </summary>
		public bool IsFollowupTask()
		{
			if (_mailItem != null && _mailItem.IsMarkedAsTask)
				return true;

			if (_contactItem != null && _contactItem.IsMarkedAsTask)
				return true;

			return false;
		}

		/// <summary>
		/// Returns the stored COM reference itself. Dispose releases this same object, so callers
		/// must not keep using it after the wrapper is disposed.
		/// </summary>
		public object OutlookObject
		{
			get
			{
				if (_taskItem != null)
					return _taskItem;

				if (_mailItem != null)
					return _mailItem;

				if (_contactItem != null)
					return _contactItem;

				return null;
			}
		}

		public Outlook.Actions Actions
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.Actions;

				if (_mailItem != null)
					return _mailItem.Actions;

				if (_contactItem != null)
					return _contactItem.Actions;

				return null;
			}
		}

		/// <summary>
		/// Work figures exist only on task items: mail and contact items read 0 here and in
		/// TotalWork, and writes to them are dropped.
		/// </summary>
		public int ActualWork
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.ActualWork;
				return 0;
			}
			set
			{
				if (_taskItem != null)
					_taskItem.ActualWork = value;
			}
		}

		public Outlook.Application Application
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.Application;

				if (_mailItem != null)
					return _mailItem.Application;

				if (_contactItem != null)
					return _contactItem.Application;
				return null;
			}
		}

		/// <summary>
		/// Only a task item can be assigned. Mail and contact items return null, so callers must
		/// test the result.
		/// </summary>
		public Outlook.TaskItem Assign()
		{
			if (_taskItem != null)
				return _taskItem.Assign();
			return null;
		}

		public Outlook.Attachments Attachments
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.Attachments;

				if (_mailItem != null)
					return _mailItem.Attachments;

				if (_contactItem != null)
					return _contactItem.Attachments;

				return null;
			}
		}

		public bool AutoResolvedWinner
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.AutoResolvedWinner;

				if (_mailItem != null)
					return _mailItem.AutoResolvedWinner;

				if (_contactItem != null)
					return _contactItem.AutoResolvedWinner;

				return false;
			}
		}

		public string BillingInformation
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.BillingInformation;

				if (_mailItem != null)
					return _mailItem.BillingInformation;

				if (_contactItem != null)
					return _contactItem.BillingInformation;

				return null;
			}
			// Setters in this class test every field rather than returning after the first match.
			// Because at most one field is set, exactly one write happens, or none when nothing is
			// wrapped.
			set
			{
				if (_taskItem != null)
					_taskItem.BillingInformation = value;

				if (_mailItem != null)
					_mailItem.BillingInformation = value;

				if (_contactItem != null)
					_contactItem.BillingInformation = value;
			}
		}

		public string Body
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.Body;

				if (_mailItem != null)
					return _mailItem.Body;

				if (_contactItem != null)
					return _contactItem.Body;

				return null;
			}
			// Writes only when the new text differs under a current-culture compare that ignores
			// case, diacritics and symbols. For example, a stored "Call Bob." and a value "call
			// bob" compare as 0, so no write is made and the stored text keeps its original form.
			set
			{
				if (_taskItem != null)
					if (string.Compare(_taskItem.Body, value,
						System.Globalization.CultureInfo.CurrentCulture,
						System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace | System.Globalization.CompareOptions.IgnoreSymbols) != 0)
						_taskItem.Body = value;

				if (_mailItem != null)
					if (string.Compare(_mailItem.Body, value,
						System.Globalization.CultureInfo.CurrentCulture,
						System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace | System.Globalization.CompareOptions.IgnoreSymbols) != 0)
						_mailItem.Body = value;

				if (_contactItem != null)
					if (string.Compare(_contactItem.Body, value,
						System.Globalization.CultureInfo.CurrentCulture,
						System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace | System.Globalization.CompareOptions.IgnoreSymbols) != 0)
						_contactItem.Body = value;
			}
		}

		public void CancelResponseState()
		{
			if (_taskItem != null)
				_taskItem.CancelResponseState();
		}

		/// <summary>
		/// CardData, ContactNames, Contacts, SchedulePlusPriority and the status recipient lists
		/// exist only on task items. Other kinds read null and ignore writes.
		/// </summary>
		public string CardData
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.CardData;
				return null;
			}
			set
			{
				if (_taskItem != null)
					_taskItem.CardData = value;
			}
		}

		public string Categories
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.Categories;

				if (_mailItem != null)
					return _mailItem.Categories;

				if (_contactItem != null)
					return _contactItem.Categories;

				return null;
			}
			set
			{
				if (_taskItem != null)
					_taskItem.Categories = value;

				if (_mailItem != null)
					_mailItem.Categories = value;

				if (_contactItem != null)
					_contactItem.Categories = value;
			}
		}

		/// <summary>
		/// This getter and others like it throw NotImplementedException only when nothing is
		/// wrapped, which a typed constructor allows when given null.
		/// </summary>
		public Outlook.OlObjectClass Class
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.Class;

				if (_mailItem != null)
					return _mailItem.Class;

				if (_contactItem != null)
					return _contactItem.Class;
				throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Recurrence exists only for tasks here. Clearing does nothing on mail and contact items,
		/// and GetRecurrencePattern returns null for them.
		/// </summary>
		public void ClearRecurrencePattern()
		{
			if (_taskItem != null)
				_taskItem.ClearRecurrencePattern();
		}

		/// <summary>
		/// Closes whichever item is wrapped, passing SaveMode through unchanged.
		/// </summary>
		public void Close(Outlook.OlInspectorClose SaveMode)
		{
			if (_taskItem != null)
				_taskItem.Close(SaveMode);
			if (_mailItem != null)
				_mailItem.Close(SaveMode);
			if (_contactItem != null)
				_contactItem.Close(SaveMode);
		}

		public string Companies
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.Companies;

				if (_mailItem != null)
					return _mailItem.Companies;

				if (_contactItem != null)
					return _contactItem.Companies;

				return null;
			}
			set
			{
				if (_taskItem != null)
					_taskItem.Companies = value;

				if (_mailItem != null)
					_mailItem.Companies = value;

				if (_contactItem != null)
					_contactItem.Companies = value;
			}
		}

		/// <summary>
		/// A task item reports its own Complete flag. Mail and contact items count as complete
		/// whenever the completion date's year is anything other than 4501, the value this class
		/// writes to mean "not done". For example, a flagged mail whose TaskCompletedDate is
		/// 4501-01-01 reads false.
		/// </summary>
		public bool Complete
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.Complete;

				if (_mailItem != null)
					return _mailItem.TaskCompletedDate.Year != 4501;

				if (_contactItem != null)
					return _contactItem.TaskCompletedDate.Year != 4501;
				return false;
			}
			// For mail and contact items, writes only when the requested state differs from the
			// current one, so marking an already completed mail complete keeps its original date.
			// Setting true stamps DateTime.Now, and setting false writes 4501-01-01.
			set
			{
				if (_taskItem != null)
					_taskItem.Complete = value;

				if (_mailItem != null)
					if ((value && _mailItem.TaskCompletedDate.Year == 4501) || (!value && _mailItem.TaskCompletedDate.Year != 4501))
						_mailItem.TaskCompletedDate = value ? DateTime.Now : new DateTime(4501, 1, 1);

				if (_contactItem != null)
					if ((value && _contactItem.TaskCompletedDate.Year == 4501) || (!value && _contactItem.TaskCompletedDate.Year != 4501))
						_contactItem.TaskCompletedDate = value ? DateTime.Now : new DateTime(4501, 1, 1);
			}
		}

		public Outlook.Conflicts Conflicts
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.Conflicts;

				if (_mailItem != null)
					return _mailItem.Conflicts;

				if (_contactItem != null)
					return _contactItem.Conflicts;

				return null;
			}
		}

		public string ContactNames
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.ContactNames;
				return null;
			}
			set
			{
				if (_taskItem != null)
					_taskItem.ContactNames = value;
			}
		}

		public string Contacts
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.Contacts;
				return null;
			}
			set
			{
				if (_taskItem != null)
					_taskItem.Contacts = value;
			}
		}

		public string ConversationIndex
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.ConversationIndex;

				if (_mailItem != null)
					return _mailItem.ConversationIndex;

				if (_contactItem != null)
					return _contactItem.ConversationIndex;

				return null;
			}
		}

		public string ConversationTopic
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.ConversationTopic;

				if (_mailItem != null)
					return _mailItem.ConversationTopic;

				if (_contactItem != null)
					return _contactItem.ConversationTopic;
				return null;
			}
		}

		/// <summary>
		/// Returns the copy Outlook creates without wrapping it. Dispose releases only the
		/// original, so the caller owns the copy and must release it separately.
		/// </summary>
		public object Copy()
		{
			if (_taskItem != null)
				return _taskItem.Copy();

			if (_mailItem != null)
				return _mailItem.Copy();

			if (_contactItem != null)
				return _contactItem.Copy();
			return null;
		}

		/// <summary>
		/// Reports DateTime.MinValue when nothing is wrapped, instead of throwing.
		/// </summary>
		public DateTime CreationTime
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.CreationTime;

				if (_mailItem != null)
					return _mailItem.CreationTime;

				if (_contactItem != null)
					return _contactItem.CreationTime;

				return DateTime.MinValue;
			}
		}

		/// <summary>
		/// For mail and contact items, this is the same TaskCompletedDate that Complete,
		/// MarkComplete and Status test. Writing a date whose year is 4501 makes Complete read
		/// false, and any other year makes it read true. Unlike the Complete setter, this setter
		/// writes unconditionally.
		/// </summary>
		public DateTime DateCompleted
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.DateCompleted;

				if (_mailItem != null)
					return _mailItem.TaskCompletedDate;

				if (_contactItem != null)
					return _contactItem.TaskCompletedDate;

				return DateTime.MinValue;
			}
			set
			{
				if (_taskItem != null)
					_taskItem.DateCompleted = value;

				if (_mailItem != null)
					_mailItem.TaskCompletedDate = value;

				if (_contactItem != null)
					_contactItem.TaskCompletedDate = value;
			}
		}

		/// <summary>
		/// Only task items carry delegation, so every other kind reports olTaskNotDelegated.
		/// </summary>
		public Outlook.OlTaskDelegationState DelegationState
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.DelegationState;

				return Outlook.OlTaskDelegationState.olTaskNotDelegated;
			}
		}

		public string Delegator
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.Delegator;
				return null;
			}
		}

		/// <summary>
		/// Deletes the item in Outlook but neither clears the field nor releases the object, so
		/// Dispose is still needed afterwards.
		/// </summary>
		public void Delete()
		{
			if (_taskItem != null)
				_taskItem.Delete();
			if (_mailItem != null)
				_mailItem.Delete();
			if (_contactItem != null)
				_contactItem.Delete();
		}

		/// <summary>
		/// Callers may omit Modal. Whatever value arrives is handed unchanged to the wrapped item's
		/// Display.
		/// </summary>
		public void Display([System.Runtime.InteropServices.Optional] object Modal)
		{
			if (_taskItem != null)
				_taskItem.Display(Modal);
			if (_mailItem != null)
				_mailItem.Display(Modal);
			if (_contactItem != null)
				_contactItem.Display(Modal);
		}

		public Outlook.OlDownloadState DownloadState
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.DownloadState;

				if (_mailItem != null)
					return _mailItem.DownloadState;

				if (_contactItem != null)
					return _contactItem.DownloadState;

				throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Mail and contact items answer from their TaskDueDate. With nothing wrapped, the getter
		/// throws rather than returning a default date.
		/// </summary>
		public DateTime DueDate
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.DueDate;

				if (_mailItem != null)
					return _mailItem.TaskDueDate;

				if (_contactItem != null)
					return _contactItem.TaskDueDate;

				throw new NotImplementedException();
			}
			// Keeps the due date from falling before a set start date. When neither the value nor
			// the current start has year 4501 and the value is earlier than the start, the start
			// date at midnight is stored instead. For example, start 10 March 14:00 with value 5
			// March stores 10 March, while value 12 March 09:30 stores 12 March, because the time
			// is dropped. The clamp reads the current start, so set StartDate before DueDate when
			// changing both.
			set
			{
				if (_taskItem != null)
					if (value.Date.Year != 4501 && _taskItem.StartDate.Date.Year != 4501 && value < _taskItem.StartDate)
						_taskItem.DueDate = _taskItem.StartDate.Date;
					else
						_taskItem.DueDate = value.Date;

				if (_mailItem != null)
					if (value.Date.Year != 4501 && _mailItem.TaskStartDate.Date.Year != 4501 && value < _mailItem.TaskStartDate)
						_mailItem.TaskDueDate = _mailItem.TaskStartDate.Date;
					else
						_mailItem.TaskDueDate = value.Date;

				if (_contactItem != null)
					if (value.Date.Year != 4501 && _contactItem.TaskStartDate.Date.Year != 4501 && value < _contactItem.TaskStartDate)
						_contactItem.TaskDueDate = _contactItem.TaskStartDate.Date;
					else
						_contactItem.TaskDueDate = value.Date;
			}
		}

		public string EntryID
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.EntryID;

				if (_mailItem != null)
					return _mailItem.EntryID;

				if (_contactItem != null)
					return _contactItem.EntryID;

				return null;
			}
		}

		public Outlook.FormDescription FormDescription
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.FormDescription;

				if (_mailItem != null)
					return _mailItem.FormDescription;

				if (_contactItem != null)
					return _contactItem.FormDescription;

				return null;
			}
		}

		public Outlook.Inspector GetInspector
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.GetInspector;

				if (_mailItem != null)
					return _mailItem.GetInspector;

				if (_contactItem != null)
					return _contactItem.GetInspector;
				return null;
			}
		}

		/// <summary>
		/// Returns the pattern only for task items; mail and contact items get null.
		/// </summary>
		public Outlook.RecurrencePattern GetRecurrencePattern()
		{
			if (_taskItem != null)
				return _taskItem.GetRecurrencePattern();
			return null;
		}

		public Outlook.OlImportance Importance
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.Importance;

				if (_mailItem != null)
					return _mailItem.Importance;

				if (_contactItem != null)
					return _contactItem.Importance;

				throw new NotImplementedException();
			}
			set
			{
				if (_taskItem != null)
					_taskItem.Importance = value;

				if (_mailItem != null)
					_mailItem.Importance = value;

				if (_contactItem != null)
					_contactItem.Importance = value;
			}
		}

		/// <summary>
		/// There is no contact branch, so a wrapped contact makes the getter throw
		/// NotImplementedException, and the setter ignores it.
		/// </summary>
		public int InternetCodepage
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.InternetCodepage;

				if (_mailItem != null)
					return _mailItem.InternetCodepage;

				throw new NotImplementedException();
			}
			set
			{
				if (_taskItem != null)
					_taskItem.InternetCodepage = value;

				if (_mailItem != null)
					_mailItem.InternetCodepage = value;
			}
		}

		public bool IsConflict
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.IsConflict;

				if (_mailItem != null)
					return _mailItem.IsConflict;

				if (_contactItem != null)
					return _contactItem.IsConflict;

				throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Mail and contact items are never reported as recurring. A task is judged by both
		/// Outlook's IsRecurring and a named property read from its MAPIOBJECT through
		/// MAPI.GetMessageNamedProperty.
		/// </summary>
		public bool IsRecurring
		{
			get
			{
				if (_taskItem != null)
				{
					var nativeValue = MAPI.GetMessageNamedProperty(_taskItem.MAPIOBJECT, 401411, 33033);
					// PropID: 8029(0x1F3D), Namespace: "PS_PUBLIC_STRINGS", PropName: "urn:schemas:calendar:isexception"

					var isException = nativeValue == "True";

					// When the named property reads exactly "True", the task counts as an
					// exception and is reported as not recurring, even if IsRecurring is true. Any
					// other value leaves the answer to IsRecurring alone.
					return !isException && _taskItem.IsRecurring;
				}

				if (_mailItem != null)
					return false;

				if (_contactItem != null)
					return false;

				throw new NotImplementedException();
			}
		}

		public Outlook.ItemProperties ItemProperties
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.ItemProperties;

				if (_mailItem != null)
					return _mailItem.ItemProperties;

				if (_contactItem != null)
					return _contactItem.ItemProperties;

				throw new NotImplementedException();
			}
		}

		public DateTime LastModificationTime
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.LastModificationTime;

				if (_mailItem != null)
					return _mailItem.LastModificationTime;

				if (_contactItem != null)
					return _contactItem.LastModificationTime;

				throw new NotImplementedException();
			}
		}

		public Outlook.Links Links
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.Links;

				if (_mailItem != null)
					return _mailItem.Links;

				if (_contactItem != null)
					return _contactItem.Links;

				throw new NotImplementedException();
			}
		}

		public object MAPIOBJECT
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.MAPIOBJECT;

				if (_mailItem != null)
					return _mailItem.MAPIOBJECT;

				if (_contactItem != null)
					return _contactItem.MAPIOBJECT;

				throw new NotImplementedException();
			}
		}

		/// <summary>
		/// For mail and contact items, stamps DateTime.Today, which is today at midnight, and only
		/// while the completion year is still 4501, so an existing completion date is kept. The
		/// Complete and Status setters stamp DateTime.Now instead, so the stored time of day
		/// depends on which path ran.
		/// </summary>
		public void MarkComplete()
		{
			if (_taskItem != null)
				_taskItem.MarkComplete();

			if (_mailItem != null)
				if (_mailItem.TaskCompletedDate.Year == 4501)
					_mailItem.TaskCompletedDate = DateTime.Today;

			if (_contactItem != null)
				if (_contactItem.TaskCompletedDate.Year == 4501)
					_contactItem.TaskCompletedDate = DateTime.Today;
		}

		public Outlook.OlRemoteStatus MarkForDownload
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.MarkForDownload;
				if (_mailItem != null)
					return _mailItem.MarkForDownload;
				if (_contactItem != null)
					return _contactItem.MarkForDownload;
				throw new NotImplementedException();
			}
			set
			{
				if (_taskItem != null)
					_taskItem.MarkForDownload = value;
				if (_mailItem != null)
					_mailItem.MarkForDownload = value;
				if (_contactItem != null)
					_contactItem.MarkForDownload = value;
			}
		}

		public string MessageClass
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.MessageClass;

				if (_mailItem != null)
					return _mailItem.MessageClass;

				if (_contactItem != null)
					return _contactItem.MessageClass;

				throw new NotImplementedException();
			}
			set
			{
				if (_taskItem != null)
					_taskItem.MessageClass = value;

				if (_mailItem != null)
					_mailItem.MessageClass = value;

				if (_contactItem != null)
					_contactItem.MessageClass = value;
			}
		}

		public string Mileage
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.Mileage;

				if (_mailItem != null)
					return _mailItem.Mileage;

				if (_contactItem != null)
					return _contactItem.Mileage;

				throw new NotImplementedException();
			}
			set
			{
				if (_taskItem != null)
					_taskItem.Mileage = value;

				if (_mailItem != null)
					_mailItem.Mileage = value;

				if (_contactItem != null)
					_contactItem.Mileage = value;
			}
		}

		public object Move(Outlook.MAPIFolder DestFldr)
		{
			if (_taskItem != null)
				return _taskItem.Move(DestFldr);

			if (_mailItem != null)
				return _mailItem.Move(DestFldr);

			if (_contactItem != null)
				return _contactItem.Move(DestFldr);

			throw new NotImplementedException();
		}

		public bool NoAging
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.NoAging;

				if (_mailItem != null)
					return _mailItem.NoAging;

				if (_contactItem != null)
					return _contactItem.NoAging;

				throw new NotImplementedException();
			}
			set
			{
				if (_taskItem != null)
					_taskItem.NoAging = value;

				if (_mailItem != null)
					_mailItem.NoAging = value;

				if (_contactItem != null)
					_contactItem.NoAging = value;
			}
		}

		/// <summary>
		/// Task-only member: the getter throws NotImplementedException for mail and contact items,
		/// while the setter ignores them. Owner and Role behave the same way, and Ownership,
		/// ResponseState, Respond and SkipRecurrence throw for those kinds.
		/// </summary>
		public int Ordinal
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.Ordinal;

				throw new NotImplementedException();
			}
			set
			{
				if (_taskItem != null)
					_taskItem.Ordinal = value;
			}
		}

		public int OutlookInternalVersion
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.OutlookInternalVersion;

				if (_mailItem != null)
					return _mailItem.OutlookInternalVersion;

				if (_contactItem != null)
					return _contactItem.OutlookInternalVersion;

				throw new NotImplementedException();
			}
		}

		public string OutlookVersion
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.OutlookVersion;

				if (_mailItem != null)
					return _mailItem.OutlookVersion;

				if (_contactItem != null)
					return _contactItem.OutlookVersion;

				throw new NotImplementedException();
			}
		}

		public string Owner
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.Owner;

				throw new NotImplementedException();
			}
			set
			{
				if (_taskItem != null)
					_taskItem.Owner = value;
			}
		}

		public Outlook.OlTaskOwnership Ownership
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.Ownership;

				throw new NotImplementedException();
			}
		}

		public object Parent
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.Parent;

				if (_mailItem != null)
					return _mailItem.Parent;

				if (_contactItem != null)
					return _contactItem.Parent;

				throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Mail and contact items have no percentage, so the getter derives one from Complete: 100
		/// when the completion year is anything other than 4501, otherwise 0. Writes to those kinds
		/// are dropped, so setting 50 on a mail still reads back as 0 or 100.
		/// </summary>
		public int PercentComplete
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.PercentComplete;

				if (Complete)
					return 100;

				return 0;
			}
			set
			{
				if (_taskItem != null)
					_taskItem.PercentComplete = value;
			}
		}
		
		public void PrintOut()
		{
			if (_taskItem != null)
				_taskItem.PrintOut();

			if (_mailItem != null)
				_mailItem.PrintOut();

			if (_contactItem != null)
				_contactItem.PrintOut();
		}

		public Outlook.PropertyAccessor PropertyAccessor
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.PropertyAccessor;

				if (_mailItem != null)
					return _mailItem.PropertyAccessor;

				if (_contactItem != null)
					return _contactItem.PropertyAccessor;

				throw new NotImplementedException();
			}
		}

		/// <summary>
		/// There is no contact branch, so a wrapped contact throws NotImplementedException here.
		/// The SendUsingAccount getter does the same, and its setter ignores contacts.
		/// </summary>
		public Outlook.Recipients Recipients
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.Recipients;

				if (_mailItem != null)
					return _mailItem.Recipients;

				throw new NotImplementedException();
			}
		}

		public bool ReminderOverrideDefault
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.ReminderOverrideDefault;

				if (_mailItem != null)
					return _mailItem.ReminderOverrideDefault;

				if (_contactItem != null)
					return _contactItem.ReminderOverrideDefault;

				throw new NotImplementedException();
			}
			set
			{
				if (_taskItem != null)
					_taskItem.ReminderOverrideDefault = value;

				if (_mailItem != null)
					_mailItem.ReminderOverrideDefault = value;

				if (_contactItem != null)
					_contactItem.ReminderOverrideDefault = value;
			}
		}

		public bool ReminderPlaySound
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.ReminderPlaySound;

				if (_mailItem != null)
					return _mailItem.ReminderPlaySound;

				if (_contactItem != null)
					return _contactItem.ReminderPlaySound;

				throw new NotImplementedException();
			}
			set
			{
				if (_taskItem != null)
					_taskItem.ReminderPlaySound = value;

				if (_mailItem != null)
					_mailItem.ReminderPlaySound = value;

				if (_contactItem != null)
					_contactItem.ReminderPlaySound = value;
			}
		}

		public bool ReminderSet
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.ReminderSet;

				if (_mailItem != null)
					return _mailItem.ReminderSet;

				if (_contactItem != null)
					return _contactItem.ReminderSet;

				throw new NotImplementedException();
			}
			set
			{
				if (_taskItem != null)
					_taskItem.ReminderSet = value;

				if (_mailItem != null)
					_mailItem.ReminderSet = value;

				if (_contactItem != null)
					_contactItem.ReminderSet = value;
			}
		}

		public string ReminderSoundFile
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.ReminderSoundFile;

				if (_mailItem != null)
					return _mailItem.ReminderSoundFile;

				if (_contactItem != null)
					return _contactItem.ReminderSoundFile;

				throw new NotImplementedException();
			}
			set
			{
				if (_taskItem != null)
					_taskItem.ReminderSoundFile = value;

				if (_mailItem != null)
					_mailItem.ReminderSoundFile = value;

				if (_contactItem != null)
					_contactItem.ReminderSoundFile = value;
			}
		}

		public DateTime ReminderTime
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.ReminderTime;

				if (_mailItem != null)
					return _mailItem.ReminderTime;

				if (_contactItem != null)
					return _contactItem.ReminderTime;

				throw new NotImplementedException();
			}
			set
			{
				if (_taskItem != null)
					_taskItem.ReminderTime = value;

				if (_mailItem != null)
					_mailItem.ReminderTime = value;

				if (_contactItem != null)
					_contactItem.ReminderTime = value;
			}
		}

		public Outlook.TaskItem Respond(Outlook.OlTaskResponse Response, object fNoUI, object fAdditionalTextDialog)
		{
			if (_taskItem != null)
				return _taskItem.Respond(Response, fNoUI, fAdditionalTextDialog);

			throw new NotImplementedException();
		}

		public Outlook.OlTaskResponse ResponseState
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.ResponseState;

				throw new NotImplementedException();
			}
		}

		public string Role
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.Role;

				throw new NotImplementedException();
			}
			set
			{
				if (_taskItem != null)
					_taskItem.Role = value;
			}
		}

		/// <summary>
		/// Commits pending writes on whichever item is wrapped. The setters in this class only
		/// change the COM object, so callers must call Save for those changes to be stored.
		/// </summary>
		public void Save()
		{
			if (_taskItem != null)
				_taskItem.Save();

			if (_mailItem != null)
				_mailItem.Save();

			if (_contactItem != null)
				_contactItem.Save();
		}

		/// <summary>
		/// Type may be omitted and is passed through unchanged along with Path.
		/// </summary>
		public void SaveAs(string Path, [System.Runtime.InteropServices.Optional] object Type)
		{
			if (_taskItem != null)
				_taskItem.SaveAs(Path, Type);

			if (_mailItem != null)
				_mailItem.SaveAs(Path, Type);

			if (_contactItem != null)
				_contactItem.SaveAs(Path, Type);
		}

		// ReSharper disable once InconsistentNaming
		public object RTFBody
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.RTFBody;
				if (_mailItem != null)
					return _mailItem.RTFBody;
				if (_contactItem != null)
					return _contactItem.RTFBody;
				throw new NotImplementedException();
			}
			set
			{
				if (_taskItem != null)
					_taskItem.RTFBody = value;
				if (_mailItem != null)
					_mailItem.RTFBody = value;
				if (_contactItem != null)
					_contactItem.RTFBody = value;
			}
		}
		
		public bool Saved
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.Saved;

				if (_mailItem != null)
					return _mailItem.Saved;

				if (_contactItem != null)
					return _contactItem.Saved;

				throw new NotImplementedException();
			}
		}

		public string SchedulePlusPriority
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.SchedulePlusPriority;
				return null;
			}
			set
			{
				if (_taskItem != null)
					_taskItem.SchedulePlusPriority = value;
			}
		}

		/// <summary>
		/// A task item is sent and a mail item is saved, each returning at once. A contact, or an
		/// empty wrapper, reaches NotImplementedException.
		/// </summary>
		public void Send()
		{
			if (_taskItem != null)
			{
				_taskItem.Send();
				return;
			}

			if (_mailItem != null)
			{
				_mailItem.Save();
				return;
			}

			throw new NotImplementedException();
		}

		public Outlook.Account SendUsingAccount
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.SendUsingAccount;

				if (_mailItem != null)
					return _mailItem.SendUsingAccount;

				throw new NotImplementedException();
			}
			set
			{
				if (_taskItem != null)
					_taskItem.SendUsingAccount = value;

				if (_mailItem != null)
					_mailItem.SendUsingAccount = value;
			}
		}

		public OlSensitivity Sensitivity
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.Sensitivity;

				if (_mailItem != null)
					return _mailItem.Sensitivity;

				if (_contactItem != null)
					return _contactItem.Sensitivity;

				throw new NotImplementedException();
			}
			set
			{
				if (_taskItem != null)
					_taskItem.Sensitivity = value;

				if (_mailItem != null)
					_mailItem.Sensitivity = value;

				if (_contactItem != null)
					_contactItem.Sensitivity = value;
			}
		}

		public Outlook.NameSpace Session
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.Session;

				if (_mailItem != null)
					return _mailItem.Session;

				if (_contactItem != null)
					return _contactItem.Session;

				throw new NotImplementedException();
			}
		}

		public void ShowCategoriesDialog()
		{
			if (_taskItem != null)
				_taskItem.ShowCategoriesDialog();

			if (_mailItem != null)
				_mailItem.ShowCategoriesDialog();

			if (_contactItem != null)
				_contactItem.ShowCategoriesDialog();
		}

		public int Size
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.Size;

				if (_mailItem != null)
					return _mailItem.Size;

				if (_contactItem != null)
					return _contactItem.Size;

				throw new NotImplementedException();
			}
		}

		public bool SkipRecurrence()
		{
			if (_taskItem != null)
				return _taskItem.SkipRecurrence();

			throw new NotImplementedException();
		}

		/// <summary>
		/// Writes the value as given, keeping its time and without checking it against DueDate;
		/// only the DueDate setter applies the clamp.
		/// </summary>
		public DateTime StartDate
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.StartDate;

				if (_mailItem != null)
					return _mailItem.TaskStartDate;

				if (_contactItem != null)
					return _contactItem.TaskStartDate;

				throw new NotImplementedException();
			}
			set
			{
				if (_taskItem != null)
					_taskItem.StartDate = value;

				if (_mailItem != null)
					_mailItem.TaskStartDate = value;

				if (_contactItem != null)
					_contactItem.TaskStartDate = value;
			}
		}

		public Outlook.OlTaskStatus Status
		{
			get
			{
				// Complete is tested before anything else, so a completed task reports
				// olTaskComplete whatever its own Status says. A mail or contact that is not
				// complete, or an empty wrapper, reports olTaskInProgress.
				if (Complete)
					return Outlook.OlTaskStatus.olTaskComplete;

				if (_taskItem != null)
					return _taskItem.Status;

				if (_mailItem != null)
					if (Complete)
						return Outlook.OlTaskStatus.olTaskComplete;

				if (_contactItem != null)
					if (Complete)
						return Outlook.OlTaskStatus.olTaskComplete;

				return Outlook.OlTaskStatus.olTaskInProgress;
			}
			// For mail and contact items, olTaskComplete stamps DateTime.Now and every other
			// status writes 4501-01-01. Statuses such as waiting or deferred therefore read back
			// as olTaskInProgress. Unlike the Complete setter, this setter rewrites the date each
			// time, so setting complete twice moves the completion time.
			set
			{
				if (_taskItem != null)
					_taskItem.Status = value;

				if (_mailItem != null)
					if (value == Outlook.OlTaskStatus.olTaskComplete)
						_mailItem.TaskCompletedDate = DateTime.Now;
					else
						_mailItem.TaskCompletedDate = new DateTime(4501, 1, 1);

				if (_contactItem != null)
					if (value == Outlook.OlTaskStatus.olTaskComplete)
						_contactItem.TaskCompletedDate = DateTime.Now;
					else
						_contactItem.TaskCompletedDate = new DateTime(4501, 1, 1);
			}
		}

		public string StatusOnCompletionRecipients
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.StatusOnCompletionRecipients;
				return null;
			}
			set
			{
				if (_taskItem != null)
					_taskItem.StatusOnCompletionRecipients = value;
			}
		}

		/// <summary>
		/// Only a task can produce a status report; other kinds return null.
		/// </summary>
		public object StatusReport()
		{
			if (_taskItem != null)
				return _taskItem.StatusReport();
			return null;
		}

		public string StatusUpdateRecipients
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.StatusUpdateRecipients;
				return null;
			}
			set
			{
				if (_taskItem != null)
					_taskItem.StatusUpdateRecipients = value;
			}
		}

		/// <summary>
		/// Reads the same way as Subject, but the setter updates only TaskSubject on mail and
		/// contact items and leaves their ordinary Subject as it was.
		/// </summary>
		private string TaskSubject
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.Subject;

				if (_mailItem != null)
					return _mailItem.TaskSubject;

				if (_contactItem != null)
					return _contactItem.TaskSubject;
				return null;
			}
			set
			{
				if (_taskItem != null)
					_taskItem.Subject = value;

				if (_mailItem != null)
					_mailItem.TaskSubject = value;

				if (_contactItem != null)
					_contactItem.TaskSubject = value;
			}
		}

		public string Subject
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.Subject;

				if (_mailItem != null)
					return _mailItem.TaskSubject;

				if (_contactItem != null)
					return _contactItem.TaskSubject;
				return null;
			}
			// On mail and contact items, both Subject and TaskSubject receive the value, so the
			// item's own subject and its task subject stay equal. The getter reads TaskSubject for
			// those kinds.
			set
			{
				if (_taskItem != null)
					_taskItem.Subject = value;

				if (_mailItem != null)
				{
					_mailItem.Subject = value;
					_mailItem.TaskSubject = value;
				}

				if (_contactItem != null)
				{
					_contactItem.Subject = value;
					_contactItem.TaskSubject = value;
				}
			}
		}

		public bool TeamTask
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.TeamTask;

				return false;
			}
			set
			{
				if (_taskItem != null)
					_taskItem.TeamTask = value;
			}
		}

		public DateTime ToDoTaskOrdinal
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.ToDoTaskOrdinal;

				if (_mailItem != null)
					return _mailItem.ToDoTaskOrdinal;

				if (_contactItem != null)
					return _contactItem.ToDoTaskOrdinal;

				throw new NotImplementedException();
			}
			set
			{
				if (_taskItem != null)
					_taskItem.ToDoTaskOrdinal = value;

				if (_mailItem != null)
					_mailItem.ToDoTaskOrdinal = value;

				if (_contactItem != null)
					_contactItem.ToDoTaskOrdinal = value;
			}
		}

		public int TotalWork
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.TotalWork;
				return 0;
			}
			set
			{
				if (_taskItem != null)
					_taskItem.TotalWork = value;
			}
		}

		public bool UnRead
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.UnRead;

				if (_mailItem != null)
					return _mailItem.UnRead;

				if (_contactItem != null)
					return _contactItem.UnRead;

				return false;
			}
			set
			{
				if (_taskItem != null)
					_taskItem.UnRead = value;

				if (_mailItem != null)
					_mailItem.UnRead = value;

				if (_contactItem != null)
					_contactItem.UnRead = value;
			}
		}

		/// <summary>
		/// Only mail items carry a flag request here. A task or contact reads null and ignores
		/// writes.
		/// </summary>
		public string FlagRequest
		{
			get
			{
				if (_mailItem != null)
					return _mailItem.FlagRequest;

				return null;
			}
			set
			{
				if (_mailItem != null)
					_mailItem.FlagRequest = value;
			}
		}

		/// <summary>
		/// Returns null when nothing is wrapped, unlike ItemProperties, which throws in that case.
		/// </summary>
		public Outlook.UserProperties UserProperties
		{
			get
			{
				if (_taskItem != null)
					return _taskItem.UserProperties;

				if (_mailItem != null)
					return _mailItem.UserProperties;

				if (_contactItem != null)
					return _contactItem.UserProperties;
				return null;
			}
		}

		/// <summary>
		/// Calls Marshal.FinalReleaseComObject on the wrapped item, dropping its runtime callable
		/// wrapper's reference count to zero. Any other managed reference to the same object then
		/// becomes unusable, including the one passed to the constructor or returned by
		/// OutlookObject, so the wrapper owns the item. Exceptions during release are swallowed.
		/// The fields are not cleared, so the wrapper must not be used after this call.
		/// </summary>
		public void Dispose()
		{
			try
			{
				// ref. https://docs.microsoft.com/ru-ru/dotnet/api/system.runtime.interopservices.marshal.finalreleasecomobject?view=netframework-4.8
				// The Marshal.FinalReleaseComObject method makes a best-effort attempt to call the IUnknown::Release on every
				// native COM interface that is exposed by the RCW, but there are cases when FinalReleaseComObject makes no such attempt.
				// In such cases, the caller should not rely on the RCW to release the underlying COM object, and
				// should instead call the IUnknown::Release method manually to release its resources.

				if (_contactItem != null)
					Marshal.FinalReleaseComObject(_contactItem);

				if (_mailItem != null)
					Marshal.FinalReleaseComObject(_mailItem);

				if (_taskItem != null)
					Marshal.FinalReleaseComObject(_taskItem);
			}
			catch (Exception)
			{
			}
			// Reached even when a release fails, so an explicitly disposed wrapper is not disposed
			// again by the finalizer.
			GC.SuppressFinalize(this);
		}
	}
}
