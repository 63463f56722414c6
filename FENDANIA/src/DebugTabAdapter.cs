/*
 * Builds the content of a debug tab for a form: a read-only editor showing the Text of a
 * DebugPageDataContext above a button bound to its ShareCommand. Each call creates a fresh data
 * context and sets it on the grid, and both children take their bindings from it.
 */
using Xamarin.Forms;
using FENDANIA.BindingConverter;
using CorePCL;

namespace FENDANIA
{
    public class DebugTabAdapter : TabAdapter
    {
        private DataModel.Form form;
        public DebugTabAdapter(DataModel.Form form)
        {
            this.form = form;
        }

        public override View CreateTabContent(ContentPage page)
        {
            var dataContext = new DebugPageDataContext(form);
            page.Title = Localization.GetText("DebugTabTitle");
            // Only iOS gets a tab icon; Android and Windows Phone get null.
            page.Icon = Device.OnPlatform<string>("Images/tab_debug.png", null, null);

            Editor editor = new Editor();
            // Disabled so the debug text can be viewed but not edited.
            editor.IsEnabled = false;
            editor.SetBinding(Editor.TextProperty, new Binding("Text"));
            editor.HorizontalOptions = LayoutOptions.FillAndExpand;
            editor.VerticalOptions = LayoutOptions.FillAndExpand;

            Button shareButton = FormFactory.CreateButton(Localization.GetText("Share"), null, null);
            shareButton.SetBinding(Button.CommandProperty, new Binding("ShareCommand"));

            var grid = LayoutHelper.CreateGrid(new[] { 1 }, new[] { 1, -1 });
            grid.RowSpacing = 12;
            grid.Padding = new Thickness(12);
            grid.Children.Add(editor);
            // The editor stays in row 0 and the share button goes in row 1.
            grid.Children.Add(shareButton, 0, 1);

            grid.BindingContext = dataContext;
            return grid;
        }
    }
}
