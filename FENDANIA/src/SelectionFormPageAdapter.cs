/*
 * Runs the select function for a record picked in a selection form. On success it merges the
 * result into the parent page's form, refreshes that page and pops the selection page. The call
 * repeats while MainNavigationPage.CheckResult answers Retry, all inside one long operation that
 * ends before the result is acted on.
 */
using System.Threading.Tasks;
using FENDANIA.DataModel;
using Xamarin.Forms;

namespace FENDANIA
{
	public class SelectionFormPageAdapter : FormPageAdapter
	{
		private SelectionFormProvider selectionFormProvider;

		public SelectionFormPageAdapter(MainNavigationPage mainNavigationPage, FormPageAdapter parentPageAdapter, SelectionFormProvider formProvider) : base(mainNavigationPage, parentPageAdapter, formProvider)
		{
			selectionFormProvider = formProvider;
		}

		/// <summary>
		/// Left empty, so the selection page gets no toolbar items.
		/// </summary>
		public override void SetupToolbarItems()
		{
			//do not need anything
		}

		/// <summary>
		/// Selects item in grid by special function assigned to SELECT command
		/// </summary>
		/// <param name="DSPFID"></param>
		/// <param name="record"></param>
		public override async Task<bool> ExecuteGridDefaultAction(string DSPFID, Record record)
		{
			// A null record selects nothing and reports the action as not handled.
			if (record != null)
			{
				await ExecuteSelection(DSPFID, record);
				return true;
			}

			return false;
		}

		public async Task ExecuteSelection(string DSPFID, Record record)
		{
			MainNavigationPage.BeginLongOperation(OperationProgress,
				Localization.GetText("SelectionInProgressText"));

			QISession.ResultStatusActionEnum action = QISession.ResultStatusActionEnum.Cancel;
			QISession.FormResult resultData;
			// Any action other than Retry leaves the loop. Cancel then returns with the parent
			// left untouched, and every other action goes on to the merge.
			do
			{
				if (OperationProgress != null)
				{
					OperationProgress.SetMessage(
						Localization.GetText("SelectionInProgressText"));
				}


				resultData = await ((App)Application.Current).QISession.ExecuteSelectFunctionAsync(
					selectionFormProvider.DSPFID,
					selectionFormProvider.FieldName,
					ParentPageAdapter.Form,
					Form,
					DSPFID, record, selectionFormProvider.OriginalRecord);
				action = await MainNavigationPage.CheckResult(resultData, OperationProgress);

			} while (action == QISession.ResultStatusActionEnum.Retry);

			MainNavigationPage.EndLongOperation(OperationProgress);

			if (action == QISession.ResultStatusActionEnum.Cancel)
				return;

			DataModel.FormHelper.MergeDataModules(ParentPageAdapter.Form.DataModule, resultData.Form.DataModule, true);
			ParentPageAdapter.RefreshData();

			await MainNavigationPage.PopAsync();
		}
	}
}
