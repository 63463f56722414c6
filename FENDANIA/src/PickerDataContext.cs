/*
 * Shows a field with a fixed set of allowed values as a picker. The field definition's
 * comma-separated Values and DisplayValues are paired by position, and a "no value" entry sits at
 * index 0 before them. SelectedIndex maps between the picker position and the stored text, and
 * TextColor picks a per-value color from the field's FontColor list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FENDANIA.DataModel;
using Xamarin.Forms;

namespace FENDANIA
{
	public class PickerDataContext : FieldViewDataContext<FENDANIA.DataModel.Edit>
	{
		private string[] values;
		private string[] captions;

		public PickerDataContext(FormPageAdapter pageAdapter, FENDANIA.DataModel.Edit dataItem) : base(pageAdapter, dataItem)
		{
			// Looks up the field definition once, and throws if the dataset or field is missing.
			// Values and DisplayValues are expected to have the same number of entries in the same
			// order.
			FieldDef fieldDef = pageAdapter.Form.DataModule.Datasets.Find(d => d.DSPFID == dataItem.DSPFID).Header.FieldDefs.Find(fd => fd.Name == dataItem.FieldName);
			this.values = fieldDef.Values.Split(',');
			this.captions = fieldDef.DisplayValues.Split(',');
		}

		public override async Task RaiseDataPropertiesChanged()
		{
			await base.RaiseDataPropertiesChanged();
			this.RaisePropertyChanged(nameof(this.SelectedIndex));
			this.RaisePropertyChanged(nameof(this.TextColor));
		}

		public List<String> Items
		{
			get
			{
				List<String> list = new List<String> {
					Localization.GetText("NullPickerValue")
				};
				list.AddRange(captions.ToList());
				return list;
			}
		}

		public int SelectedIndex
		{
			get
			{
				// Null text maps to the "no value" entry. Text not among the values gives IndexOf
				// -1, which plus one is also 0. With values "A,B,C", the text "B" gives index 2.
				if (this.Text == null)
					return 0;
				int index = values.ToList().IndexOf(this.Text);
				return index + 1; //null at index 0
			}
			set
			{
				// Index 0 stores null. Index n stores values[n - 1], so index 3 with values
				// "A,B,C" stores "C".
				if (value == 0)
					this.Text = null;
				else
					this.Text = values[value - 1];
				this.RaisePropertyChanged(nameof(this.TextColor));
				this.RaisePropertyChanged(nameof(this.SelectedIndex));
			}
		}
		
		public Color TextColor
		{
			get
			{
				if (this.DataItem.FontColor == null)
					return Color.Default;
                // Colors are matched by position with the field's values. With FontColor
                // "#F00,#0F0" and three values, the second value is shown in "#0F0" and the third
                // falls back to the default color.
                string[] colors = this.DataItem.FontColor.Split(new char[] { ','});
				string[] vals = this.GetFieldDef().Values.Split(new char[] { ',' });
				int index = vals.ToList().IndexOf(this.Text);
				if (index != -1 && index < colors.Length)
					return Color.FromHex(colors[index]);
				return Color.Default;
			}
		}

		public Command SelectIndexCommand
		{
			get
			{
				// The command parameter must be a boxed int; it is cast and not converted.
				return new Command((p) => this.SelectedIndex = (int) p);
			}
		}
	}
}
