// Stand-in for the Office core interop (Microsoft.Office.Core): the COM add-in list of the host,
// the command bars an add-in puts in an explorer window and the ribbon it hands the host.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Core
{
	public enum MsoBarPosition { msoBarLeft = 0, msoBarTop = 1, msoBarRight = 2, msoBarBottom = 3, msoBarFloating = 4, msoBarPopup = 5, msoBarMenuBar = 6 }

	public enum MsoControlType { msoControlButton = 1, msoControlPopup = 10 }

	public enum MsoButtonStyle { msoButtonAutomatic = 0, msoButtonIcon = 1, msoButtonCaption = 2, msoButtonIconAndCaption = 3 }

	/// <summary>One add-in registered with the host; Object is what the add-in hands out to other programs.</summary>
	public class COMAddIn
	{
		public string ProgId { get; set; }
		public bool Connect { get; set; }
		public object Object { get; set; }
	}

	public class COMAddIns : IEnumerable
	{
		private readonly List<COMAddIn> _list;
		public COMAddIns(List<COMAddIn> list) { _list = list; }
		public int Count { get { return _list.Count; } }

		/// <summary>By 1-based position or by ProgId, as the host does.</summary>
		public COMAddIn Item(ref object Index)
		{
			if (Index is string progId)
			{
				COMAddIn found = _list.Find(a => string.Equals(a.ProgId, progId, StringComparison.OrdinalIgnoreCase));
				if (found == null) throw new ArgumentException("The add-in '" + progId + "' is not registered.");
				return found;
			}
			return _list[Convert.ToInt32(Index) - 1];
		}

		public IEnumerator GetEnumerator() { return _list.GetEnumerator(); }
	}

	public class CommandBars : IEnumerable
	{
		private readonly List<CommandBar> _bars = new List<CommandBar>();
		public int Count { get { return _bars.Count; } }
		public CommandBar this[object Index] { get { return Index is string name ? _bars.Find(b => b.Name == name) : _bars[Convert.ToInt32(Index) - 1]; } }

		public CommandBar Add(object Name, object Position, object MenuBar, object Temporary)
		{
			var bar = new CommandBar(this) { Name = Name as string ?? "", Position = Position is MsoBarPosition p ? p : MsoBarPosition.msoBarTop };
			_bars.Add(bar);
			return bar;
		}

		internal void Remove(CommandBar bar) { _bars.Remove(bar); }
		public IEnumerator GetEnumerator() { return _bars.GetEnumerator(); }
	}

	public class CommandBar
	{
		private readonly CommandBars _owner;
		internal CommandBar(CommandBars owner) { _owner = owner; Controls = new CommandBarControls(); }
		public string Name { get; set; }
		public bool Visible { get; set; }
		public MsoBarPosition Position { get; set; }
		public int RowIndex { get; set; }
		public int Left { get; set; }
		public int Top { get; set; }
		public CommandBarControls Controls { get; private set; }
		public void Delete() { _owner.Remove(this); }
	}

	public class CommandBarControls : IEnumerable
	{
		internal readonly List<CommandBarControl> List = new List<CommandBarControl>();
		public int Count { get { return List.Count; } }
		public CommandBarControl this[object Index] { get { return List[Convert.ToInt32(Index) - 1]; } }

		public CommandBarControl Add(object Type, object Id, object Parameter, object Before, object Temporary)
		{
			CommandBarControl control = Type is MsoControlType t && t == MsoControlType.msoControlPopup ? (CommandBarControl)new CommandBarPopup() : new CommandBarButton();
			control.Owner = this;
			int before = Before is int b ? b - 1 : List.Count;
			List.Insert(Math.Max(0, Math.Min(before, List.Count)), control);
			return control;
		}

		public IEnumerator GetEnumerator() { return List.GetEnumerator(); }
	}

	public class CommandBarControl
	{
		internal CommandBarControls Owner;
		public string Caption { get; set; }
		public bool Visible { get; set; } = true;
		public void Delete(object Temporary) { Owner?.List.Remove(this); }
	}

	public class CommandBarPopup : CommandBarControl
	{
		public CommandBarControls Controls { get; } = new CommandBarControls();
	}

	public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);

	public class _CommandBarButton : CommandBarControl
	{
		public MsoButtonStyle Style { get; set; }
		public stdole.IPictureDisp Picture { get; set; }
		public stdole.IPictureDisp Mask { get; set; }
	}

	public class CommandBarButton : _CommandBarButton
	{
		public event _CommandBarButtonEvents_ClickEventHandler Click;

		/// <summary>What a user's click does: raises Click.</summary>
		public void Execute()
		{
			bool cancel = false;
			Click?.Invoke(this, ref cancel);
		}
	}

	/// <summary>What Office asks an add-in for its ribbon: the ribbon XML for the window named by RibbonID.</summary>
	public interface IRibbonExtensibility
	{
		string GetCustomUI(string RibbonID);
	}

	/// <summary>The ribbon control an onAction callback is called for.</summary>
	public interface IRibbonControl
	{
		string Id { get; }
	}

	/// <summary>
	/// Stand-in only: a button of an add-in's ribbon XML as the explorer shows it. Execute is what a
	/// user's click does: Office calls the add-in's onAction callback, found by its name.
	/// </summary>
	public class RibbonButton : IRibbonControl
	{
		private readonly object _callbacks;
		private readonly string _onAction;
		public string Id { get; }
		public string Label { get; }

		public RibbonButton(object callbacks, string id, string label, string onAction) { _callbacks = callbacks; Id = id; Label = label; _onAction = onAction; }

		public void Execute()
		{
			_callbacks.GetType().GetMethod(_onAction, new[] { typeof(IRibbonControl) }).Invoke(_callbacks, new object[] { this });
		}
	}
}
