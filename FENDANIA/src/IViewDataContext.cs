/*
 * Contract between field views and their data. It covers validation into a StringBuilder,
 * per-dataset permission checks keyed by DSPFID, a begin, ending and end edit cycle, and the
 * enabled, visible and required state that views bind to. IFieldViewDataContext adds the current
 * record.
 */
using System.Text;
using System.Threading.Tasks;

namespace FENDANIA
{
    public interface IViewDataContext
    {
        Task RaiseDataPropertiesChanged();
        bool AllowInsert(string DSPFID);
        bool IsValid(StringBuilder sb);
        bool AllowEdit(string DSPFID);
        bool AllowDelete(string DSPFID);
        bool AllowCurrentRecordNavigation(string DSPFID);
        Task BeginEdit();
        Task EndingEdit();
        Task EndEdit();
        bool IsEnabled { get; }
        bool IsVisible { get; }
        bool IsRequired { get; }
    }

    public interface IFieldViewDataContext : IViewDataContext
    {
        FENDANIA.DataModel.Record CurrentRecord { get; set; }
    }
}
