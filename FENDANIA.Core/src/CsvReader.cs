/*
 * Reads comma-separated text whose first line names the columns into objects, one per further
 * line, setting the public string property named by each column. Quoted fields may hold commas,
 * line breaks and doubled quotes.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FENDANIA
{
    public class CsvReader<T> where T : new()
    {
        readonly TextReader reader;

        public CsvReader(TextReader reader)
        {
            this.reader = reader;
        }

        public IEnumerable<T> ReadAll()
        {
            var header = ReadRow();
            if (header == null)
            {
                yield break;
            }
            var properties = header.ConvertAll(name => typeof(T).GetProperty(name.Trim()));
            List<string> row;
            while ((row = ReadRow()) != null)
            {
                if (row.Count == 1 && row[0].Length == 0)
                {
                    continue;
                }
                var item = new T();
                for (int i = 0; i < row.Count && i < properties.Count; i++)
                {
                    properties[i]?.SetValue(item, row[i]);
                }
                yield return item;
            }
        }

        List<string> ReadRow()
        {
            int c = reader.Read();
            if (c < 0)
            {
                return null;
            }
            var fields = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            for (; c >= 0; c = reader.Read())
            {
                if (quoted)
                {
                    if (c == '"' && reader.Peek() == '"')
                    {
                        field.Append((char)reader.Read());
                    }
                    else if (c == '"')
                    {
                        quoted = false;
                    }
                    else
                    {
                        field.Append((char)c);
                    }
                }
                else if (c == '"')
                {
                    quoted = true;
                }
                else if (c == ',')
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else if (c == '\n')
                {
                    break;
                }
                else if (c != '\r')
                {
                    field.Append((char)c);
                }
            }
            fields.Add(field.ToString());
            return fields;
        }
    }
}
