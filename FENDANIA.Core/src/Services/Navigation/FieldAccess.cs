using FENDANIA.DataModel;

namespace FENDANIA.Services.Navigation
{
    /// <summary>
    /// Per-control visibility/required/editable state from the field def and the record,
    /// plus dataset and record rights for delete and insert.
    /// </summary>
    public static class FieldAccess
    {
        public static bool IsVisible(FieldDef fd, Record record, ContainerItem item)
            => fd != null && fd.Hidden == 0 && record?.IsFieldValueVisible(item.FieldName) != false;

        public static bool IsRequired(FieldDef fd, Record record, ContainerItem item)
            => fd != null && (fd.Required == 1 || record?.IsFieldValueRequired(item.FieldName) == true);

        public static bool IsEditable(Dataset ds, Record record, ContainerItem item, FieldDef fd, ControlInfo info)
            => info != null && info.AgentWritable
               && IsRecordEditable(ds, record)
               && fd != null && fd.ReadOnly == 0
               && record?.IsFieldReadOnly(item.FieldName) != true;

        /// <summary>Dataset writable and the record itself is writable.</summary>
        public static bool IsRecordEditable(Dataset ds, Record record)
            => ds?.Header != null
               && ds.Header.ReadOnly == 0
               && record is { Update: 1 };

        public static bool CanDelete(Dataset ds, Record record)
            => ds?.Header is { Delete: 1 }
               && record is { Delete: 1 }
               && record.Event != Record.RecordEventEnum.Insert;

        public static bool CanInsert(Dataset ds)
            => ds?.Header is { Insert: 1 };
    }
}
