/*
 * Shows how many entries of a request list stored in a field already have a value, and refreshes
 * the list through an IMBWBlueConnector. The list text holds rows separated by '|', and each row
 * is "id;key" or "id;key;value". For example, "a;k1;3.5|b;k2" parses to two requests, one of them
 * with a value, so the message is built from 1 and 2.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Threading.Tasks;
using FENDANIA.DataModel;
using Xamarin.Forms;

namespace FENDANIA
{
    public class MBWBlueDataContext : FieldViewDataContext<ContainerItem>
    {
        public MBWBlueDataContext(FormPageAdapter pageAdapter, ContainerItem dataItem) : base(pageAdapter, dataItem)
        {
        }

        public string FulfilledMessage
        {
            get
            {
                // A null field gives no message.
                if (Text == null)
                    return null;
                MBSRequestList list = MBSRequestList.Parse(Text);
                return Localization.GetText("MBWBlueFulfilledMessage", list.FullfiledCount, list.Count);
            }
        }

        public override async Task RaiseDataPropertiesChanged()
        {
            await base.RaiseDataPropertiesChanged();
            RaisePropertyChanged(nameof(FulfilledMessage));
        }

        public Command ReadCommand
        {
            get
            {
                return new Command(async (a) =>
                {
                    IMBWBlueConnector conn = CorePCL.ServiceLocator.Instance.GetService<IMBWBlueConnector>();
                    // Without a registered connector, the text is left as it is, but the data
                    // change is still raised.
                    if (conn != null)
                        Text = await conn.Read(Text);
                    await this.RaiseDataPropertiesChanged();
                });
            }
        }

        /// <summary>
        /// Reading needs both the base enabled state and a non-empty field.
        /// </summary>
        public override bool Enabled => base.Enabled && !string.IsNullOrEmpty(Text);
    }

    public class MBSRequestList : List<MBSRequestList.MBSRequest>
    {
        public static MBSRequestList Parse(string text)
        {
            // Rows that parse to null are dropped, so empty segments such as a trailing '|' are
            // skipped.
            string[] rows = text.Split(new char[] { '|' });
            MBSRequestList list = new MBSRequestList();
            foreach (string row in rows)
            {
                MBSRequest request = MBSRequest.Parse(row);
                if (request != null)
                    list.Add(request);
            }
            return list;
        }

        /// <summary>
        /// Counts only the requests that have a value.
        /// </summary>
        public int FullfiledCount => this.FindAll(x => x.Value != null ).Count;

        public string Serialize()
        {
            return string.Join("|", this.ConvertAll(x => x.Serialize()));
        }

        public class MBSRequest
        {
            public string Id { get; private set; }
            public string Key { get; private set; }
            public double? Value { get; private set; }

            private MBSRequest(string id, string key, double? value)
            {
                this.Id = id;
                this.Key = key;
                this.Value = value;
            }

            public static MBSRequest Parse(string row)
            {
                string[] elements = row.Split(new char[] { ';' });
                // Any elements after the third are ignored. An empty third element means no value.
                // A non-empty one is parsed with the invariant culture and throws if it is not a
                // number.
                if (elements.Length >= 3)
                    return new MBSRequest(elements[0], elements[1], string.IsNullOrEmpty(elements[2]) ? (double?)null : double.Parse(elements[2], System.Globalization.CultureInfo.InvariantCulture));
                if (elements.Length == 2)
                    return new MBSRequest(elements[0], elements[1], null);
                return null;
            }

            public string Serialize()
            {
                if (Value != null)
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0};{1};{2:0}", Id, Key, Value.Value);
                return string.Format("{0};{1}", Id, Key);
            }
        }
    }
}
