/*
 * Adds a print command to the download-file field. The file is fetched through the inherited
 * download logic, and the resulting local path is passed to the printing service from the service
 * locator. A null path or a missing printing service means nothing is printed and no message is
 * shown.
 */
using System;
using Xamarin.Forms;

namespace FENDANIA
{
    public class PrintFileDataContext : DownloadFileDataContext
    {
        public PrintFileDataContext(FormPageAdapter pageAdapter, DataModel.Edit dataItem) : base(pageAdapter, dataItem)
        {
        }

        public Command PrintFileCommand =>
            new Command(async () =>
            {
                string filePath = await DownloadFileAsync();
                if (filePath != null)
                {
                    IPrintingService printingService = CorePCL.ServiceLocator.Instance.GetService<IPrintingService>();
                    if (printingService != null)
                        await printingService.PrintFile(filePath);
                }

            });
    }
}
