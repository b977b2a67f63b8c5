namespace TaxIM.SocketTools
{
	using System.Collections.Generic;
	using System.Windows.Forms;
	using TaxIM.Bean;

	/// <summary>
	/// The users online of one vtype: Items holds them, and the list shows their names.
	/// </summary>
	public class IMListBox : ListBox
	{
		private List<IMListBoxItem> _items = new List<IMListBoxItem>();

		public new List<IMListBoxItem> Items
		{
			get
			{
				return this._items;
			}
		}

		/// <summary>
		/// Shows these items in place of the ones before.
		/// </summary>
		public void Fill(List<IMListBoxItem> items)
		{
			this._items = items;
			base.Items.Clear();
			base.Items.AddRange(items.ToArray());
		}
	}

	public class IMListBoxItem
	{
		private IMUserItem _item;

		public IMListBoxItem(IMUserItem item)
		{
			this._item = item;
		}

		public IMUserItem getItem()
		{
			return this._item;
		}

		public override string ToString()
		{
			return this._item.username;
		}
	}
}
