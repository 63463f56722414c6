using CorePCL;
using Xamarin.Forms;
using FENDANIA.DataModel;

namespace FENDANIA
{
    /// <summary>
    /// Backs the Debug page: the form's XML dump, shared as text.
    /// </summary>
    public class DebugPageDataContext : Core.PCL.DataContext
    {
        readonly Form form;

        public DebugPageDataContext(Form form)
        {
            this.form = form;
            Text = FormHelper.Serialize(form);
        }

        public string Text { get; }

        public Command ShareCommand => new Command(() =>
            ServiceLocator.Instance.GetService<IShareService>()?.ShareText(form.Caption, Text));
    }
}
