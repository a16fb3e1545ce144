/*
 * A button that flips Checked on every activation, raising CheckedChanged only on a real change; a
 * checked box is shown pressed.
 */
using System;

namespace CyvaNex.GUI
{
	public class DXCheckBox : DXButton
	{
		private bool _Checked = false;
		public event Action<DXCheckBox> CheckedChanged;

		public DXCheckBox()
		{
		}

		public bool Checked
		{
			get { return (_Checked); }
			set
			{
				if (_Checked == value)
					return;
				_Checked = value;
				if (CheckedChanged != null)
					CheckedChanged(this);
			}
		}

		public void InvokeCheckedChanged()
		{
			if (CheckedChanged != null)
				CheckedChanged(this);
		}

		protected override void OnActivated()
		{
			base.OnActivated();
			Checked = !Checked;
		}
		protected override void OnRender()
		{
			base.OnRender();
			// Runs after the base styling, so it shows from the next frame on.
			Pressed |= Checked;
		}
	}
}
