/*
 * Stores signature strokes independent of the pad's size. Points are divided by the pad width and
 * height, saved as JSON and encoded as Base64 text. When read back they are scaled to the size of
 * the pad that shows them. The signature field gets its text from the signature page and then
 * refreshes its bound properties.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Xamarin.Forms;
using Newtonsoft.Json;

namespace FENDANIA
{
    /// <summary>
    /// Each inner list is one stroke, and each point holds fractions of the pad's width and height.
    /// </summary>
    public class SignatureData : List<List<SignatureData.SignatureDataPoint>>
    {
        public class SignatureDataPoint
        {
            public double X { get; set; }
            public double Y { get; set; }
        }

        public static List<List<Point>> SignaturePadDataFromBase64String(string data, double width, double height)
        {
            try
            {
                var s = Encoding.ASCII.GetString(Convert.FromBase64String(data));
                // A stored point (0.5, 0.5) drawn on a 600 by 200 pad becomes (300, 100).
                return JsonConvert.DeserializeObject<SignatureData>(s).ConvertAll(x => x.ConvertAll(y => new Point(y.X * width, y.Y * height)));
            }
            catch (Exception ex)
            {
                CorePCL.Log.WriteLine(ex.ToString());
                return null;
            }
        }

        public static string SignaturePadDataToBase64String(List<List<Point>> data, double width, double height)
        {
            try
            {
                // A point at (150, 50) on a 300 by 100 pad is saved as (0.5, 0.5).
                return Convert.ToBase64String(Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(data.ConvertAll(x => x.ConvertAll(y => new SignatureDataPoint { X = y.X / width, Y = y.Y / height })))));
            }
            catch (Exception ex)
            {
                CorePCL.Log.WriteLine(ex.ToString());
                return null;
            }
        }
    }

    public class SignaturePadDataContext : FieldViewDataContext<DataModel.Memo>
    {
        public SignaturePadDataContext(FormPageAdapter pageAdapter, DataModel.Memo dataItem) : base(pageAdapter, dataItem) { }

        public Command SignatureCommand => new Command(async (a) =>
        {
            // The page's result replaces the field text (a cancelled page, null, keeps it), and the
            // refresh that follows updates the bindings.
            var signature = await FormPageAdapter.ShowSignaturePage(PageAdapter.Page);
            if (signature != null)
                Text = signature;
            await RaiseDataPropertiesChanged();
        });
    }
}
