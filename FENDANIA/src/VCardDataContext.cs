using System;
using Core.PCL;

namespace FENDANIA
{
    public class VCardDataContext : FieldViewDataContext<DataModel.ContainerItem>
    {
        public VCardDataContext(FormPageAdapter pageAdapter, DataModel.ContainerItem dataItem) : base(pageAdapter, dataItem) { }

        public Xamarin.Forms.Command ImportCommand => new Xamarin.Forms.Command((a) =>
        {
            try
            {
                var service = CorePCL.ServiceLocator.Instance.GetService<IContactService>();
                service.ImportVCard(Text);
            }
            catch (Exception ex)
            {
                PageAdapter.MainNavigationPage.DisplayAlert(Localization.GetText("AppName"), Localization.GetText("ImportError", ex.Message), Localization.GetText("CancelButton"));

            }
        });
    }
}
