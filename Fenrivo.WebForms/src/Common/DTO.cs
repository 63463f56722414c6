/*
 * The JSON shapes the browser's script exchanges with GetData: DataDTO is every answer,
 * QIDataDTO every posted body. Forms travel as WebForm, the QI form with its IDs encrypted for the
 * browser and a few flags of how to show it.
 */
using System.Collections.Generic;
using FENDANIA.DataModel;

namespace Fenrivo.WebForms.Common.DTO
{
    public class DataDTO
    {
        /// <summary>What the answer is: "form", "…Result", "exception".</summary>
        public string Type { get; set; }
        public object Data { get; set; }
        /// <summary>The session id the next request sends in X-WFSid.</summary>
        public string SSID { get; set; }
        public string LoginType { get; set; }
        public WebForm FormData { get; set; }
        public List<FavouriteItem> FavouriteItems { get; set; }
        public Dictionary<string, string> Texts { get; set; }
        public string TemplateHtml { get; set; }
        public string TemplateCss { get; set; }
    }

    public class QIDataDTO
    {
        public Screen Screen { get; set; }
        public List<DTOParam> DTOParams { get; set; }
        public Form FormData { get; set; }
        public Record Record { get; set; }
        public SelectionParams SelectionParams { get; set; }
        public bool Silent { get; set; }
        public List<FavouriteItem> FavouriteItems { get; set; }
        public object Data { get; set; }
    }

    public class DTOParam
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// A function call on a record: a server function, or choosing a row of a lookup list.
    /// </summary>
    public class SelectionParams
    {
        public string DSPFID { get; set; }
        public string CurrentDSPFID { get; set; }
        public string PFPFID { get; set; }
        public string FieldName { get; set; }
        public Form DataForm { get; set; }
        public Form SelectionForm { get; set; }
        public Record CurrentRecord { get; set; }
        public Record OriginalRecord { get; set; }
    }

    public class FavouriteItem
    {
        public string FormID { get; set; }
        public string FormCaption { get; set; }
        public string MasterID { get; set; }
        public string MasterCaption { get; set; }
    }

    /// <summary>
    /// The browser's window.
    /// </summary>
    public class Screen
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class WebForm : Form
    {
        /// <summary>A lookup list (F4) to choose a row from.</summary>
        public bool IsF4 { get; set; }
        public bool IsMainMenu { get; set; }
        /// <summary>The page template (resources/templates) to show the form in.</summary>
        public string TemplateName { get; set; }
        public bool ShowSearchBar { get; set; }
    }
}
