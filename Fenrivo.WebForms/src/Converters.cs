/*
 * Turns a QI form into the form the browser gets: a copy whose IDs are encrypted by the current
 * controller (when the configuration asks for it), so that GetData can decrypt what the browser
 * sends back.
 */
using System;
using FENDANIA.DataModel;
using Fenrivo.WebForms.Common.DTO;
using Fenrivo.WebForms.QI;

namespace Fenrivo.WebForms
{
    /// <summary>
    /// Builds the browser's copy of a QI form. It clones the form, copies its header into a
    /// WebForm, and then walks functions, design items, datasets, records and field values, passing
    /// every ID through one mapping. With a current Controller that mapping is its EncryptID;
    /// without one, it returns its input unchanged. The WebForm flags keep their defaults here.
    /// </summary>
    public static class Converters
    {
        public static WebForm CreateWebForm(Form form)
        {
            var copy = FormHelper.Clone(form);
            // The mapping is chosen once, so every ID in one result is either encrypted in the
            // same way or left as it is.
            Func<string, string> id = Controller.Current == null ? (Func<string, string>)(s => s) : Controller.Current.EncryptID;
            // Functions, Design and DataModule are taken from the clone by reference, so the loops
            // below rewrite IDs inside those objects.
            var result = new WebForm
            {
                PFID = id(copy.PFID),
                PFPFID = id(copy.PFPFID),
                TimeStamp = copy.TimeStamp,
                Caption = copy.Caption,
                Description = copy.Description,
                Design = copy.Design,
                Functions = copy.Functions,
                DataModule = copy.DataModule,
            };
            // A null list counts as empty, so a form without functions, design or data module
            // still converts.
            foreach (var function in result.Functions ?? new System.Collections.Generic.List<Function>())
            {
                function.PFPFID = id(function.PFPFID);
                function.DSPFID = id(function.DSPFID);
            }
            foreach (var container in result.Design?.Containers ?? new System.Collections.Generic.List<Container>())
            {
                foreach (var item in container.Items)
                {
                    item.DSPFID = id(item.DSPFID);
                    // Buttons carry a PFPFID as well as a DSPFID; other items carry only the
                    // DSPFID.
                    if (item is Button button)
                    {
                        button.PFPFID = id(button.PFPFID);
                    }
                }
            }
            foreach (var dataset in result.DataModule?.Datasets ?? new System.Collections.Generic.List<Dataset>())
            {
                dataset.DSID = id(dataset.DSID);
                dataset.DSPFID = id(dataset.DSPFID);
                dataset.InnerDSDSID = id(dataset.InnerDSDSID);
                dataset.OuterDSDSID = id(dataset.OuterDSDSID);
                dataset.MasterDSPFID = id(dataset.MasterDSPFID);
                dataset.MasterIDParent = id(dataset.MasterIDParent);
                foreach (var record in dataset.Records)
                {
                    record.RecID = id(record.RecID);
                    record.MasterIDParent = id(record.MasterIDParent);
                    foreach (var value in record.FieldValues)
                    {
                        // Only values whose name IsIdField accepts, such as "ic", "u_x" or
                        // "a.ic_b", are mapped; all other values stay as stored.
                        if (IsIdField(value.Name))
                        {
                            value.Value = id(value.Value);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The fields that hold record IDs, as GetData decrypts them.
        /// </summary>
        static bool IsIdField(string name) =>
            name == "ic" || name == "u" || name.StartsWith("ic_") || name.StartsWith("u_")
            || name.EndsWith(".ic") || name.EndsWith(".u") || name.EndsWith(".ic_a") || name.EndsWith(".u_a") || name.EndsWith(".ic_b") || name.EndsWith(".u_b");
    }
}
