using System;
using System.Collections;
using System.Windows.Forms;


namespace torralia.core.Windows.Controls
{
	/// <summary>
	/// A typed page list for the wizard. The CollectionBase hooks keep the parent's PageIndex in
	/// step with inserts and removals.
	/// </summary>
	public class PageCollection : CollectionBase
	{
	 
		private Wizard vParent;
		public PageCollection(Wizard parent)
		{
			vParent = parent;

		}

		public Wizard Parent
		{
			get
			{
				return vParent;
			}
		}

		public WizardPage this[int index]
		{
			get
			{
				return (WizardPage)(List[index]);
			}
			set
			{
				List[index] = value;
			}
		}

		public int Add(WizardPage value)
		{
			int i = List.Add(value);
			
			
			
			return i;

		}
		
		
		public void AddRange(WizardPage[] pages)
		{
			foreach (WizardPage page in pages)
			{
				Add(page);
			}
		}

		public int IndexOf(WizardPage value)
		{
			
			   return List.IndexOf(value);
		}

		public void Insert(int index, WizardPage value)
		{
			
			List.Insert(index, value);

		}

		public void Remove(WizardPage value)
		{
			
			List.Remove(value);

		}

		public bool Contains(WizardPage value)
		{
			// If value is not of type WizardPage, this will return false.
			return (List.Contains(value));
		}


		protected override void OnInsertComplete(int index, object value)
		{
			base.OnInsertComplete(index, value);
			// Each insert makes the new page current, so after AddRange the last page added is
			// shown.
			vParent.PageIndex = index;
			
		}
		protected override void OnRemoveComplete(int index, object value)
		{
			base.OnRemoveComplete(index, value);
			
			// The index is adjusted if the removed page was the current one or lay before it. For the
			// current page it moves to the next page, or to the last page if the removed one was at
			// the end; an empty list leaves -1. For an earlier page it drops by one.
			if ((vParent.PageIndex == index))
			{
				if (index < InnerList.Count)
				{
					vParent.PageIndex = index;
				}
				else
				{
					vParent.PageIndex = (InnerList.Count - 1);
				}
			}
			else if (index < vParent.PageIndex)
			{
				vParent.PageIndex = vParent.PageIndex - 1;
			}
		}
	}
}
