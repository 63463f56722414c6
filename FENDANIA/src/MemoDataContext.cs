/*
 * Copies a memo field's text to the clipboard through the registered IClipboard service; empty or
 * null text is not copied.
 */
using CorePCL;
using FENDANIA.DataModel;
using Xamarin.Forms;

namespace FENDANIA
{
    public class MemoDataContext : FieldViewDataContext<FENDANIA.DataModel.Memo>
    {
        public MemoDataContext(FormPageAdapter pageAdapter, FENDANIA.DataModel.Memo dataItem) : base(pageAdapter, dataItem)
        {
        }

        public Command CopyCommand
        {
            get
            {
                return new Command(()=>
                {
                    if(!string.IsNullOrEmpty(this.Text))
                        ServiceLocator.Instance.GetService<IClipboard>().CopyToClipboard(this.Text);  
                });
            }
        }
    }
}
