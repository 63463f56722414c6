using FENDANIA.DataModel;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FENDANIA {
	/// <summary>
	/// A <see cref="FormProvider"/> that fetches a selection function for a selection field to create a form with the results.
	/// The result form is cached since it does not change between runs.
	/// </summary>
	public class SelectionFormProvider : FormProvider
	{
		/// <summary>
		/// The DSPFID of the dataset that contains the selection field.
		/// </summary>
		/// <value>The DSPFID.</value>
		public string DSPFID { get; private set; }
		/// <summary>
		/// The selection field name.
		/// </summary>
		/// <value>The name of the field.</value>
		public string FieldName { get; private set; }
		/// <summary>
		/// The form that uses the selection field.
		/// </summary>
		/// <value>The source form.</value>
		public Form SourceForm { get; private set; }
		/// <summary>
		/// The original structure record obtained in the initial call that recovered the source form.
		/// </summary>
		/// <value>The original record.</value>
		public Record OriginalRecord { get; private set; }

		public SelectionFormProvider(string dSPFID, string fieldName, Form sourceForm, Record originalRecord)
		{
			this.DSPFID = dSPFID;
			this.FieldName = fieldName;
			this.SourceForm = sourceForm;
			this.OriginalRecord = originalRecord;
		}

		/// <summary>
		/// Loads the selection form with the results from the selection function and the selection form design. Note that
		/// in order to be merged, both the select function result and design must have the same PFID.
		/// </summary>
		/// <returns>The form.</returns>
		/// <param name="mainNavigationPage">The current main navigation page.</param>
		/// <param name="progress">The current progress, if any.</param>
		public async override Task<Form> LoadForm(MainNavigationPage mainNavigationPage, string overridenFunctionId, string overridenMasterId, string dataFilter, IOperationProgress progress)
		{
			// Fetch
			QISession.ResultStatusActionEnum action = QISession.ResultStatusActionEnum.Retry;
			QISession.FormResult selectionDataResult = null;
			while (action == QISession.ResultStatusActionEnum.Retry)
			{
				if (progress != null)
				{
					progress.SetMessage(Localization.GetText("LoadingData"));
				}
				selectionDataResult = await ((App)Application.Current).QISession.GetSelectFunctionAsync(DSPFID, FieldName, SourceForm, OriginalRecord, dataFilter);
                action = await mainNavigationPage.CheckResult(selectionDataResult, progress);
			}
			if(action == QISession.ResultStatusActionEnum.Cancel)
			{
				return null;
			}

			// Select Datamodule form (cache)
			string cacheKey = string.Format("{0}_{1}_{2}", DSPFID, FieldName, selectionDataResult.Form.PFID);
			Form form = await QISession.FormCache.GetForm(cacheKey, selectionDataResult.Form.TimeStamp);
			if(form == null)
			{
				// Get design form
				action = QISession.ResultStatusActionEnum.Retry;
				QISession.FormResult resultDesign = null;
				while (action == QISession.ResultStatusActionEnum.Retry)
				{
					if (progress != null)
					{
						progress.SetMessage(Localization.GetText("LoadingForm"));
					}
					resultDesign = await ((App)Application.Current).QISession.GetFormAsync(selectionDataResult.Form.PFID, null, true, false, null);
                    action = await mainNavigationPage.CheckResult(resultDesign, progress);
                }
				if(action == QISession.ResultStatusActionEnum.Cancel)
				{
					return null;
				}

				// Save in cache
				await QISession.FormCache.UpdateForm(cacheKey, selectionDataResult.Form.TimeStamp, resultDesign.Form);
				form = resultDesign.Form;
			}

			// Merge with functions's query results
			if (progress != null)
			{
				progress.SetMessage(Localization.GetText("LoadingPreparation"));
			}
			FormHelper.MergeDataModules(form.DataModule, selectionDataResult.Form.DataModule, false);

			return form;
		}
	}
}
