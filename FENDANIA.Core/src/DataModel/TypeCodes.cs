/*
 * Named codes of the model's int fields. The UI names the same field type codes in several ways
 * (FieldType, FieldDefType, FieldDef.DataTypeEnum); all of them are one set of codes.
 */
namespace FENDANIA.DataModel
{
    /// <summary>Codes of FieldDef.Type as the form views name them.</summary>
    public static class FieldType
    {
        public const int Bit = FieldDef.DataTypeEnum.Logical;
        public const int Enum = FieldDef.DataTypeEnum.Enumerator;
        public const int Picker = FieldDef.DataTypeEnum.Enumerator;
        public const int Set = FieldDef.DataTypeEnum.Set;
        public const int Image = FieldDef.DataTypeEnum.Blob;
        public const int Memo = FieldDef.DataTypeEnum.Memo;
        public const int Int = FieldDef.DataTypeEnum.Integer;
        public const int Float = FieldDef.DataTypeEnum.Number;
        public const int TimeStamp = FieldDef.DataTypeEnum.DateTime;
        public const int Date = FieldDef.DataTypeEnum.Date;
        public const int DateOnly = FieldDef.DataTypeEnum.Date;
        public const int Time = FieldDef.DataTypeEnum.Time;
        public const int TimeOnly = FieldDef.DataTypeEnum.Time;
    }

    /// <summary>Codes of FieldDef.Type as the list columns name them.</summary>
    public static class FieldDefType
    {
        public const int BIT = FieldDef.DataTypeEnum.Logical;
        public const int ENUM = FieldDef.DataTypeEnum.Enumerator;
        public const int SET = FieldDef.DataTypeEnum.Set;
        public const int BLOB = FieldDef.DataTypeEnum.Blob;
        public const int TEXT = FieldDef.DataTypeEnum.Memo;
        public const int CHAR = FieldDef.DataTypeEnum.Char;
        public const int VARCHAR = FieldDef.DataTypeEnum.Varchar;
        public const int EXP = FieldDef.DataTypeEnum.Expression;
        public const int FLOAT = FieldDef.DataTypeEnum.Number;
        public const int DATETIME = FieldDef.DataTypeEnum.DateTime;
        public const int DATE = FieldDef.DataTypeEnum.Date;
        public const int TIME = FieldDef.DataTypeEnum.Time;
    }

    /// <summary>Codes of Function.FunctionType, and of Function.SpecFunctionType for embedded commands.</summary>
    public static class FunctionType
    {
        public const int FormCommand = (int)Function.FunctionTypeEnum.Webbrowser;
        public const int DataReferencingCommand = (int)Function.FunctionTypeEnum.Macro;
        public const int EmbeddedCommand = (int)Function.FunctionTypeEnum.Special;

        public const int NavigateToParent = (int)Function.SpecFunctionTypeEnum.Back1;
        public const int NavigateToPrevSibling = (int)Function.SpecFunctionTypeEnum.Back2;
        public const int AddChild = (int)Function.SpecFunctionTypeEnum.BackAndInsert;
        public const int NavigateToNextSibling = 3;
    }

    /// <summary>Codes of Header.SaveMode.</summary>
    public static class SaveMode
    {
        public const int Default = 0;
        public const int In_Memory = 1;
    }

    /// <summary>Bits of ContainerItem.FontStyle and GridColumn.FontStyle.</summary>
    public static class FontStyle
    {
        public const int Bold = 1;
        public const int Italic = 2;
    }

    public enum FontStyleEnum
    {
        Bold = FontStyle.Bold,
        Italic = FontStyle.Italic,
    }
}
