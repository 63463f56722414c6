/*
 * Backs a saved form with isolated storage keyed by the navigation item's Id. LoadForm reads the
 * stored Form, and SaveFormOffline writes it back and renames the item. Outside edit mode, this
 * provider adds a save action to the base actions. It also adds either a remove or an add
 * saved-form action, chosen by whether the navigation context already holds the item.
 */
using CorePCL;
using FENDANIA.DataModel;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FENDANIA {
	/// <summary>
	/// A <see cref="FormProvider"/> that displays a previously saved form. It implements <see cref="CreateActionAdapters"/>
	/// by returning the options to remove or add the form from the saved forms, as well as to save the current offline values.
	/// </summary>
	public class SavedFormProvider : FormProvider
	{
		private SavedFormNavigationItem savedFormNavigationItem;

		public SavedFormProvider(SavedFormNavigationItem savedFormNavigationItem)
		{
			this.savedFormNavigationItem = savedFormNavigationItem;
		}

		public async override Task<Form> LoadForm(MainNavigationPage mainNavigationPage, string overridenFunctionId, string overridenMasterId, string dataFilter, IOperationProgress progress)
		{
			// Load saved structure
			IsolatedStoragePersistor<Form> persistor = new IsolatedStoragePersistor<Form>();
			// Returns null when nothing is stored under this Id, so callers must handle a missing
			// form.
			bool exists = await persistor.Exists(savedFormNavigationItem.Id.ToString());
			if(exists)
			{
				return await persistor.Load(savedFormNavigationItem.Id.ToString());
			}

			return null;
		}

		public override List<ActionAdapter> CreateActionAdapters(MainNavigationPage mainNavigationPage, FormPageAdapter pageAdapter)
		{
			List<ActionAdapter> actionAdapters = base.CreateActionAdapters(mainNavigationPage, pageAdapter);

			if(!pageAdapter.EditMode)
			{
				// Navigation Item
				if (mainNavigationPage.NavigationContext.HasSavedForm(savedFormNavigationItem.Id) == true)
				{
					// The choice between remove and add is made when the actions are built, not
					// when one is tapped. For that reason the add action checks again before
					// adding, which avoids a duplicate entry.
					actionAdapters.Add(new ActionAdapter(Localization.GetText("RemoveFromSavedForms"), null, false, "Images/remove_favourite.png", false, false, null, async () =>
					{
						await mainNavigationPage.NavigationContext.RemoveSavedForm(savedFormNavigationItem.Id);
					}));
				}
				else
				{
					actionAdapters.Add(new ActionAdapter(Localization.GetText("AddToSavedForms"), null, false, "Images/add_favourite.png", false, false, null, async () =>
					{
						if (!mainNavigationPage.NavigationContext.HasSavedForm(savedFormNavigationItem.Id))
						{
							await mainNavigationPage.NavigationContext.AddSavedForm(savedFormNavigationItem);
						}
					}));
				}

				actionAdapters.Add(new ActionAdapter(Localization.GetText("SaveAction"), null, false, "Images/save.png", false, false, null, async () =>
				{
					// Saving runs a full BeginEdit then EndEdit cycle on the page adapter.
					await pageAdapter.BeginEdit();
					await pageAdapter.EndEdit();
				}));
			}

			return actionAdapters;
		}

		public async override Task SaveFormOffline(FormPageAdapter adapter, string title, string subtitle, Form form)
		{
			// Save editable form
			IsolatedStoragePersistor<Form> persistor = new IsolatedStoragePersistor<Form>();
			persistor.Save(savedFormNavigationItem.Id.ToString(), form);

			// The name and subtitle are updated on the item before Commit, so the navigation
			// context stores the new title.
			savedFormNavigationItem.Name = title;
			savedFormNavigationItem.Subtitle = subtitle;

			await adapter.MainNavigationPage.NavigationContext.Commit();
		}
	}
}
