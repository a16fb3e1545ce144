/*
 * A combo box whose entries come from the Items string list. Before each scene render it brings
 * the list view rows in line with Items, trimming extra rows, adding text rows for new items and
 * copying each string into its row. Its own text object shows the selected item, or
 * TextWhenNoItemSelected when the index is outside Items.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace CyvaNex.GUI
{
	public class DXTextComboBox : DXComboBox
	{
		private DXTextObject _OText;
		public DXTextRenderer ButtonTextRenderer { get; set; }
		public DXTextRenderer ItemTextRenderer { get; set; }
		public List<string> Items { get; set; }
		public string TextWhenNoItemSelected { get; set; }

		public DXTextComboBox()
		{
			ButtonTextRenderer = DXGUIObject.DefaultTextRenderer_Plain;
			ItemTextRenderer = DXGUIObject.DefaultTextRenderer_Plain;
			Items = new List<string>();
			_OText = new DXTextObject();
			AddObject(_OText);
		}

		public DXTextComboBox(SizeF size, params String[] items): this()
		{
			this.Size = size;
			// A null items array leaves Items empty.
			if (items != null)
				Items.AddRange(items);
		}

		protected override void OnActivated()
		{
			base.OnActivated();
		}

		protected override void OnSceneAdded()
		{
			base.OnSceneAdded();
			Scene.EventPreRender += Scene_EventPreRender;
		}
		protected override void OnSceneRemoved()
		{
			base.OnSceneRemoved();
			Scene.EventPreRender -= Scene_EventPreRender;
		}
		private void Scene_EventPreRender()
		{
			for(int nIndex = Items.Count; nIndex < ListView.Rows.Count; nIndex++)
				ListView.DeleteRow(ListView.Rows[nIndex]);

			for (int nIndex = ListView.Rows.Count; nIndex < Items.Count; nIndex++)
				ListView.AddRow(new DXTextObject() { TextRenderer = ItemTextRenderer });

			// Needs each row's first cell to hold a DXTextObject, as the rows added above do.
			for (int nIndex = 0; nIndex < Items.Count; nIndex++)
				(ListView.Rows[nIndex].Cells[0].Object as DXTextObject).Text = Items[nIndex];
		}

		protected override void OnRender()
		{
			_OText.TextRenderer = ButtonTextRenderer;
			_OText.Size = Size;
			// Any index outside Items, including -1, shows the placeholder text.
			if ((SelectedIndex < 0) || (SelectedIndex >= Items.Count))
				_OText.Text = TextWhenNoItemSelected;
			else
				_OText.Text = Items[SelectedIndex];
			base.OnRender();
		}
	}
}
