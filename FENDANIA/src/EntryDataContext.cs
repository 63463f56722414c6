/*
 * Binds a plain entry field to the current record's value using only the shared field behaviour,
 * adding nothing of its own.
 */
using Xamarin.Essentials;

using Xamarin.Forms;
using FENDANIA.DataModel;
using CorePCL;

namespace FENDANIA
{
    public class EntryDataContext : FieldViewDataContext<Edit>
    {
        #region Constructors

        public EntryDataContext(FormPageAdapter pageAdapter, Edit dataItem)
            : base(pageAdapter, dataItem)
        {
        }

        #endregion

    }


}
