/*
 * Tab pages pair a button with a panel, and the control keeps its pages in order. Activating a
 * page's button selects that page's index, which sets Pressed on the selected button only and
 * raises PageSelectedChanged. Each render stretches every panel to the inner area and shows only
 * the selected one. The non-generic subclasses fix the types to DXButton and DXObject.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaNex.GUI
{
	public class DXTabPage<TButton, TPanel>
		where TButton : DXButton
		where TPanel : DXObject
	{
		public TButton Button
		{
			get;
			set;
		}

		public TPanel Panel
		{
			get;
			set;
		}

		public DXTabPage(TButton button, TPanel page)
		{
			Button = button;
			Panel = page;
		}
	}

	public class DXTabPage : DXTabPage<DXButton, DXObject>
	{
		public DXTabPage(DXButton button, DXObject page) : base(button, page)
		{ }
	}


	public class DXTabControl<TButton, TPanel> : DXGUIObjectInteractive 
		where TButton: DXButton
		where TPanel: DXObject
	{
		public event Action PageSelectedChanged;
		private int _SelectedIndex = -1;
		private List<DXTabPage<TButton, TPanel>> _Pages = new List<DXTabPage<TButton, TPanel>>();
		public DXTabControl()
		{
			Image = DXImage.FromColor(System.Drawing.Color.Transparent);
			Border = new DXShaderEffect_Border(System.Drawing.Color.White, 1, DXShaderEffect_Border.TBorderUnit.InPixels, DXShaderEffect_Border.TBorderType.Outside);
		}

		/// <summary>
		/// The first page added becomes selected. Pages without a button get no handler, and
		/// SelectedIndex and OnRender skip their Button.
		/// </summary>
		public void AddPage(DXTabPage<TButton, TPanel> page)
		{
			_Pages.Add(page);
			if (_SelectedIndex < 0)
				SelectedIndex = 0;
			AddObject(page.Panel);
			if (page.Button != null)
				page.Button.Activated += Button_Activated;
		}

		private void Button_Activated(DXButton button)
		{
			if (Enabled == false)
				return;
			// If no page has this button, FirstOrDefault gives null, IndexOf gives -1 and the
			// setter clamps that to 0.
			SelectedIndex = _Pages.IndexOf(_Pages.FirstOrDefault(p => p.Button == button));
		}

		public int SelectedIndex
		{
			get { return (_SelectedIndex); }
			set
			{
				if (_Pages.Count == 0)
				{
					_SelectedIndex = -1;
					return;
				}
				// Example: with 3 pages, 7 becomes 2 and -1 becomes 0, so once pages exist one is
				// always selected.
				value = DXMath.Limit(0, value, _Pages.Count - 1);
				if (_SelectedIndex == value)
					return;
				_SelectedIndex = value;
				// Every button is updated so the previously selected one is released.
				for (int nIndex = 0; nIndex < _Pages.Count; nIndex++)
					if (_Pages[nIndex].Button != null)
						_Pages[nIndex].Button.Pressed = (nIndex == _SelectedIndex);
				if (PageSelectedChanged != null)
					PageSelectedChanged();
			}
		}

		protected override void OnRender()
		{
			for (int nIndex = 0; nIndex < _Pages.Count; nIndex++)
			{
				_Pages[nIndex].Panel.Area = InnerArea;
				_Pages[nIndex].Panel.Visible = (nIndex == _SelectedIndex);
				if (_Pages[nIndex].Button == null)
					continue;
				_Pages[nIndex].Button.Enabled = Enabled;
				// Set again each frame because the button's own mouse leave and release clear
				// Pressed.
				if (nIndex == _SelectedIndex)
					_Pages[nIndex].Button.Pressed = true;
			}
		}
	}

	public class DXTabControl : DXTabControl<DXButton, DXObject>
	{
		public DXTabControl(): base()
		{ }
	}
}
