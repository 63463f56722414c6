/*
 * Turns a list of containers into the content of one tab page. ContainerAdapter builds the layout,
 * and then the tab's title and icon are chosen by whether any container holds a Grid item: list
 * styling for grids, detail styling otherwise.
 */
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

using FENDANIA.DataModel;
using CorePCL;

namespace FENDANIA
{
    public class FormTabAdapter : TabAdapter
    {
        List<Container> containers;
        FormPageAdapter pageAdapter;

        public FormTabAdapter(FormPageAdapter pageAdapter, List<Container> containers)
        {
            this.containers = containers;
            this.pageAdapter = pageAdapter;
        }

        public override View CreateTabContent(ContentPage page)
        {
            View content = new ContainerAdapter(containers).CreateLayout(pageAdapter, page);

            // The last container's caption wins. The list must not be empty, because Last() throws
            // on an empty sequence.
            page.Title = containers.Last().Caption;

            // The type must match exactly, so only items whose runtime type is DataModel.Grid
            // count as a list.
            if (containers.Exists(c => c.Items.ToList().Exists(i => i.GetType() == typeof(FENDANIA.DataModel.Grid))))
            {
                // OnPlatform's first argument applies on iOS, and the other platforms get a null
                // icon.
                page.Icon = Device.OnPlatform("Images/tab_list.png", null, null);

                if (page.Title == null)
                {
                    page.Title = Localization.GetText("ListLabel");
                }
            }
            else
            {
                page.Icon = Device.OnPlatform("Images/tab_detail.png", null, null);

                if (page.Title == null)
                {
                    page.Title = Localization.GetText("DetailLabel");
                }
            }

            return content;
        }
    }
}
