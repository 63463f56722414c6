/*
 * The form model as the QI application server sends it: a form definition (design containers and
 * their items, functions) and a data module of datasets with their headers and records. Every
 * class round-trips through XmlSerializer, which is how the server's XML reaches the client and
 * how forms are kept in the cache and saved offline. Scalars are attributes; lists are repeated
 * elements without a wrapping element.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace FENDANIA.DataModel
{
    public class Form
    {
        /// <summary>Function id of the form.</summary>
        [XmlAttribute]
        public string PFID { get; set; }

        /// <summary>Id of the function that opened the form; null when it is the form itself.</summary>
        [XmlAttribute]
        public string PFPFID { get; set; }

        /// <summary>Version of the definition; a cached definition is valid while it matches.</summary>
        [XmlAttribute]
        public string TimeStamp { get; set; }

        [XmlAttribute]
        public string Caption { get; set; }

        /// <summary>Help text of the form.</summary>
        [XmlElement]
        public string Description { get; set; }

        /// <summary>Null when only data was asked for.</summary>
        [XmlElement]
        public Design Design { get; set; }

        [XmlElement("Function")]
        public List<Function> Functions { get; set; } = new List<Function>();

        [XmlElement]
        public DataModule DataModule { get; set; }
    }

    public class Design
    {
        [XmlElement("Container")]
        public List<Container> Containers { get; set; } = new List<Container>();
    }

    public class Container
    {
        [XmlAttribute]
        public string Caption { get; set; }

        [XmlElement("Edit", typeof(Edit))]
        [XmlElement("Memo", typeof(Memo))]
        [XmlElement("Label", typeof(Label))]
        [XmlElement("Button", typeof(Button))]
        [XmlElement("Grid", typeof(Grid))]
        [XmlElement("Image", typeof(Image))]
        public List<ContainerItem> Items { get; set; } = new List<ContainerItem>();
    }

    /// <summary>
    /// One control of a container. DSPFID and FieldName bind it to a field of a dataset; an item
    /// without DSPFID is static. Action names a special behaviour ("QIMobile.*").
    /// </summary>
    public class ContainerItem
    {
        public enum ControlTypeEnum
        {
            Default = 0,
            PickerAsButton = 1,
            IsTileButton = 2,
        }

        [XmlAttribute]
        public string Caption { get; set; }

        [XmlAttribute]
        public string DSPFID { get; set; }

        [XmlAttribute]
        public string FieldName { get; set; }

        [XmlAttribute]
        public string Action { get; set; }

        [XmlAttribute]
        public int Order { get; set; }

        /// <summary>Hex colour, or for enum fields a comma list aligned with FieldDef.Values.</summary>
        [XmlAttribute]
        public string FontColor { get; set; }

        /// <summary>Bit 1 bold, bit 2 italic (see <see cref="FontStyle"/>).</summary>
        [XmlAttribute]
        public int FontStyle { get; set; }

        [XmlAttribute]
        public ControlTypeEnum Type { get; set; }
    }

    public class Edit : ContainerItem
    {
    }

    public class Memo : ContainerItem
    {
    }

    public class Label : ContainerItem
    {
    }

    public class Image : ContainerItem
    {
    }

    /// <summary>
    /// Runs the form function whose PFPFID it names.
    /// </summary>
    public class Button : ContainerItem
    {
        [XmlAttribute]
        public string PFPFID { get; set; }
    }

    /// <summary>
    /// A list of the records of its dataset.
    /// </summary>
    public class Grid : ContainerItem
    {
        [XmlElement("GridColumn")]
        public List<GridColumn> GridColumns { get; set; } = new List<GridColumn>();
    }

    public class GridColumn
    {
        [XmlAttribute]
        public string Caption { get; set; }

        [XmlAttribute]
        public string FieldName { get; set; }

        [XmlAttribute]
        public string Action { get; set; }

        [XmlAttribute]
        public int Order { get; set; }

        /// <summary>1 keeps the column on the row of the previous column.</summary>
        [XmlAttribute]
        public int RelatePrevious { get; set; }

        [XmlAttribute]
        public string FontColor { get; set; }

        [XmlAttribute]
        public int FontStyle { get; set; }

        [XmlAttribute]
        public ContainerItem.ControlTypeEnum Type { get; set; }
    }
}
