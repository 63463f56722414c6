using System.Collections.Generic;
using FENDANIA.DataModel;
using FENDANIA.Utils;

namespace FENDANIA.Services
{
    /// <summary>
    /// A staged create or update request awaiting user confirmation.
    /// </summary>
    public class WriteConfirmationRequest
    {
        /// <summary>
        /// Operation selects create or update; MasterId identifies the target row for an update,
        /// and Fields are the name and value pairs to write.
        /// </summary>
        public WriteOperation Operation { get; set; }
        public string AreaName { get; set; }
        public string? MasterId { get; set; }              // Update — the row to stage
        public IList<(string Name, string Value)> Fields { get; set; }
    }
}
