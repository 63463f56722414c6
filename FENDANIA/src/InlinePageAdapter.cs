/*
 * Turns a grid's columns into form items and builds a view from them. Each column becomes one item
 * in a single container, typed by the matching field definition in the dataset with the grid's
 * DSPFID, and ContainerAdapter lays that container out.
 */
using FENDANIA.DataContext.FormViewDataContexts;
using FENDANIA.DataModel;
using CorePCL;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FENDANIA
{
    public class InlinePageAdapter
    {
        private DataModel.Grid grid;

        public InlinePageAdapter(DataModel.Grid grid)
        {
            this.grid = grid;
        }

        public View CreateLayout(FormPageAdapter pageAdapter, ContentPage page)
        {
            var container = new Container
            {
                Items = new List<ContainerItem>(),
            };

            // Bumped once per column, so items get Order 0, 1, 2 in column order; three columns
            // yield 0 to 2.
            var order = 0;
            grid.GridColumns.ForEach(gc =>
            {
                FieldDef fieldDef = null;
                // Looked up again for each column; when no dataset matches, fieldDef stays null
                // and the column becomes an Edit.
                var dataset = pageAdapter.Form.DataModule.Datasets.Find(d => d.DSPFID == grid.DSPFID);
                if (dataset != null)
                {
                    fieldDef = dataset.Header.FieldDefs.Find(f => f.Name == gc.FieldName);
                }

                // Image and Memo fields get their own item types; any other type, or a name absent
                // from the field definitions, becomes an Edit.
                if (fieldDef != null && fieldDef.Type == FieldType.Image)
                {
                    container.Items.Add(new DataModel.Image
                    {
                        DSPFID = grid.DSPFID,
                        FieldName = gc.FieldName,
                        Action = gc.Action,
                        Order = order++,
                    });
                }
                else if (fieldDef != null && fieldDef.Type == FieldType.Memo)
                {
                    container.Items.Add(new Memo
                    {
                        DSPFID = grid.DSPFID,
                        FieldName = gc.FieldName,
                        Action = gc.Action,
                        Order = order++,
                    });
                }
                else
                {
                    container.Items.Add(new Edit
                    {
                        DSPFID = grid.DSPFID,
                        FieldName = gc.FieldName,
                        Action = gc.Action,
                        Order = order++,
                    });
                }
            });

            // The one container is wrapped in a list because ContainerAdapter's constructor takes
            // a list of containers.
            var adapter = new ContainerAdapter(new List<Container> { container });
            return adapter.CreateLayout(pageAdapter, page);
        }
    }
}
