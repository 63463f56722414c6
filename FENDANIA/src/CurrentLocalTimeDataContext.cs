/*
 * A field that stamps its Edit item with the device's current local time whenever editing is
 * ending, and it stays enabled regardless of other state.
 */
using System.Globalization;
using FENDANIA.DataModel;

namespace FENDANIA
{
    public class CurrentLocalTimeDataContext : FieldViewDataContext<FENDANIA.DataModel.Edit>
    {
        public CurrentLocalTimeDataContext(FormPageAdapter pageAdapter, Edit dataItem)
            : base(pageAdapter, dataItem)
        {
        }

        public override bool IsEnabled
        {
            get
            {
                return true;
            }
        }

        public async override System.Threading.Tasks.Task EndingEdit()
        {
            await base.EndingEdit();
            // The round-trip "O" format with invariant culture includes the local offset, and it
            // overwrites any earlier value after the base step.
            Text = System.DateTime.Now.ToString("O", CultureInfo.InvariantCulture);
        }
    }
}
