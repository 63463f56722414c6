/*
 * Describes one action a form offers: its caption, icon, dataset and flags, plus two delegates.
 * CanExecute is the guard that says whether the action may run, and Execute is the work itself.
 * Every value is set once by the constructor and read-only afterwards.
 */
using System;
using CorePCL;
using FENDANIA.DataModel;
using Xamarin.Forms;

namespace FENDANIA
{
	public class ActionAdapter
	{

		public String Caption { get; private set; }
		public String DSPFID { get; private set; }
		public Boolean AutoExecute { get; private set; }
		public String Icon { get; private set; }
		public Boolean IsDestroy { get; private set; }
		public Boolean IsCancel { get; private set; }
		/// <summary>
		/// Held as given, and called later by whoever runs the action.
		/// </summary>
		public Func<Boolean> CanExecute { get; private set; }
		public Action Execute { get; private set; }

		public ActionAdapter(String caption, String dSPFID, Boolean autoExecute, String icon, Boolean isDestroy, Boolean isCancel, Func<Boolean> canExecute, Action execute)
		{
			Caption = caption;
			DSPFID = dSPFID;
			AutoExecute = autoExecute;
			Icon = icon;
			IsDestroy = isDestroy;
			IsCancel = isCancel;
			CanExecute = canExecute;
			Execute = execute;
		}
	}
}
