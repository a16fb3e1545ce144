/*
 * A button that opens and closes a drop-down list placed as a sibling in its parent. OnActivated
 * toggles the list and is reached from a press on the combo, from its activation and from a row
 * activation in the list. A pre-render hook on the current scene closes the list when the left
 * button goes down outside it. While open, each render matches the list to the combo's width, caps
 * its height at MaxListViewHeight and places it under the combo.
 */
using System;
using System.Drawing;
using System.Linq;

namespace CyvaNex.GUI
{
	public class DXComboBox : DXButton
	{
		private bool _ListDisplayed;
		private DXListView _ListView = new DXListView();
		protected DXObject OArrow { get; set; }
		public float MaxListViewHeight { get; set; }
		public event Action<DXComboBox> SelectedIndexChanged;

		public int SelectedIndex
		{
			get { return (_ListView.SelectedIndex); }
			set { _ListView.SelectedIndex = value; }
		}

		public DXListView ListView
		{
			get { return (_ListView); }
			set { _ListView = value; }
		}

		/// <summary>
		/// Set when a press on the combo itself closes the list in the pre-render hook, so the
		/// activation from that same press does not reopen it.
		/// </summary>
		private bool _IgnoreNextActivation;

		public DXComboBox()
		{
			MaxListViewHeight = 200;
			_ListView.ColumnsRowVisible = false;
			_ListView.AddColumn(new DXGridLayout.Col());
			_ListView.Image = DXImage.FromColor(Color.Black);
			_ListView.InheritImageAttributes = false;
			_ListView.ActivationMode = DXListView.ActivationModeType.ActivationOnClick;
			_ListView.RowActivated += _ListView_RowActivated;
			_ListView.SelectedItemChanged += OnSelectedIndexChanged;
			MouseClickInteractionEnabled = true;
			MouseLeftDown += DXComboBox_MouseLeftDown;
		}

		private void DXComboBox_MouseLeftDown(DXObject obj)
		{
			OnActivated();
		}

		protected override void OnSceneAdded()
		{
			DXScene.Current.EventPreRender += Current_EventPreRender;
			// Highest Z so the open list draws over its siblings.
			_ListView.Z = int.MaxValue;
			if (OArrow != null)
				AddObject(OArrow);
		}

		private void Current_EventPreRender()
		{
			// Closes only when all four hold: left button down, mouse outside the list, nothing
			// dragged, list open.
			if ((DXMouseState.Current.LeftButtonPressed)
				&& (_ListView.IsMouseOverOwnArea == false)
				&& (DXGame.Current.DraggedObject == null )
				&& _ListDisplayed)
			{
				_ListView.RemoveFromScene();
				_ListDisplayed = false;
				if (IsMouseOverOwnArea)
					_IgnoreNextActivation = true;
			}
		}

		protected override void OnSceneRemoved()
		{
			DXScene.Current.EventPreRender -= Current_EventPreRender;
		}

		private void _ModalScreen_MouseLeftDown(DXObject obj)
		{
			OnActivated();
		}

		private void _ListView_RowActivated(DXListView lv)
		{
			OnActivated();
		}

		protected virtual void OnSelectedIndexChanged(DXListView lv)
		{
			if (SelectedIndexChanged != null)
				SelectedIndexChanged(this);
		}

		protected override void OnActivated()
		{
			if (_IgnoreNextActivation)
			{
				_IgnoreNextActivation = false;
				return;
			}
			_ListDisplayed = !_ListDisplayed;
			if (_ListDisplayed)
			{
				_ListView.Update();
				// The list goes into Parent, not into the combo, so Parent must be set before the
				// first opening.
				Parent.AddObject(_ListView);
			}
			else
				_ListView.RemoveFromScene();
		}

		public void InvokeSelectedIndexChanged()
		{
			if (SelectedIndexChanged != null)
				SelectedIndexChanged(this);
		}

		protected override void OnRender()
		{
			if (_ListDisplayed)
			{
				PointF p1 = InnerBottomLeft;
				_ListView.Width = Width;
				_ListView.Update();
				// Example: MaxListViewHeight 200 with content 350 gives 200; content 90 gives 90.
				_ListView.Height = Math.Min(MaxListViewHeight, _ListView.ComputeTotalHeight());
				_ListView.Location = BottomLeft;
			}
			if (OArrow != null)
			{
				if (OArrow.Parent == null)
					DXGame.Current.InvokeOnStartFrame(() => AddObject(OArrow));
				// The inner area is shrunk by three scene units, made square using its height, and
				// pushed to the right edge, so the arrow sits as a square at the right; it flips
				// while the list is open.
				RectangleF Area = InnerArea.Enlarge(-DXScene.Unit * 3);
				float Right = Area.Right;
				Area.Width = Area.Height;
				Area = Area.SetRight(Right);

				OArrow.Area = Area;
				OArrow.FlipY = _ListDisplayed;
			}
			OnSetStyle();
		}
	}
}
