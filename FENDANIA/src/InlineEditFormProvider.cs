using FENDANIA.DataModel;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FENDANIA {
	/// <summary>
	/// Implements a <see cref="FormProvider"/> that will display an edit form for a row from a related grid, built from
	/// 1) a copy of the given data form and
	/// 2) a container with one field for each column of the grid.
	/// </summary>
	public class InlineEditFormProvider : FormProvider
	{
		private Grid grid;
		private Form dataForm;

		public InlineEditFormProvider(Grid grid, Form dataForm)
		{
			this.grid = grid;
			this.dataForm = dataForm;
		}

		public override string MainDSPFID
		{
			get
			{
				return grid.DSPFID;
			}
		}

		public async override Task<Form> LoadForm(MainNavigationPage mainNavigationPage, string overridenFunctionId, string overridenMasterId, string dataFilter, IOperationProgress progress)
		{
			// Cannot load data again, because data overlay not affect inline edit
			Form form = FormHelper.Clone(dataForm);

			Container container = new Container
			{
				Items = new List<ContainerItem>()
			};

			int order = 0;
			grid.GridColumns.ForEach((gc) =>
			{
				FieldDef fieldDef = null;
				Dataset dataset = form.DataModule.Datasets.Find((d) => d.DSPFID == grid.DSPFID);
				if (dataset != null)
				{
					fieldDef = dataset.Header.FieldDefs.Find((f) => f.Name == gc.FieldName);
				}

				if (fieldDef != null && fieldDef.Type == FieldType.Image)
				{
					container.Items.Add(new Image
					{
						DSPFID = grid.DSPFID,
						FieldName = gc.FieldName,
						Action = gc.Action,
						Order = order++
					});
				}
				else if (fieldDef != null && fieldDef.Type == FieldType.Memo)
				{
					container.Items.Add(new Memo
					{
						DSPFID = grid.DSPFID,
						FieldName = gc.FieldName,
						Action = gc.Action,
						Order = order++
					});
				}
				else
				{
					container.Items.Add(new Edit
					{
						DSPFID = grid.DSPFID,
						FieldName = gc.FieldName,
						Action = gc.Action,
						Order = order++
					});
				}
			});

			form.Design.Containers = new List<Container>() { container };

			return form;
		}
	}
}
