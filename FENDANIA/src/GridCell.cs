/*
 * Row cell for the grid list: when a row's binding context becomes a GridItemDataContext, it hands
 * that item's Record to the data context of every field adapter built for the row, so those fields
 * show that row's record.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FENDANIA
{
    public class GridCell : ViewCell
    {
        private List<IViewAdapter> viewAdapters;

        public GridCell(List<IViewAdapter> viewAdapters)
        {
            this.viewAdapters = viewAdapters;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Contexts of any other type, and null, leave the adapters' current records untouched.
            GridItemDataContext gridItemDC = this.BindingContext as GridItemDataContext;
            if (gridItemDC != null)
            {
                viewAdapters.ForEach(va => {
                    var fieldDC = va.DataContext as IFieldViewDataContext;
                    if (fieldDC != null)
                    {
                        fieldDC.CurrentRecord = gridItemDC == null ? null : gridItemDC.Record;
                    }

                });
            }
        }
    }
}
