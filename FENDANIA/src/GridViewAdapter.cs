/*
 * Builds a searchable list view for a grid data item and wires it to a GridDataContext.
 * CreateBindingContext creates and keeps that context, and the toolbar, search bar, tap handler
 * and barcode command all call into it, so it must exist before CreateToolbarItems or CreateView
 * run. CreateView sorts the grid columns, builds one GridColumnAdapter per column and hands them
 * to GridViewDataTemplateAdapter for the row cells. It then stacks the search bar, the list, a
 * wait message and a loading indicator, each shown or hidden through bindings on the context.
 */
using System;
using System.Collections.Generic;
using FENDANIA.DataModel;
using Xamarin.Forms;
using CorePCL;
using FENDANIA.BindingConverter;
using System.Linq;
using Label = Xamarin.Forms.Label;

namespace FENDANIA
{
    public class GridViewAdapter : ViewAdapter<FENDANIA.DataModel.Grid, View>
    {
        /// <summary>
        /// Set by CreateBindingContext and read by the toolbar, tap, search and barcode handlers.
        /// </summary>
        GridDataContext gridDataContext;
        /// <summary>
        /// Kept so Focus can target the bar built in CreateSearchBar; null until that runs.
        /// </summary>
        SearchBar searchBar;

        public GridViewAdapter(FormPageAdapter formPage, FENDANIA.DataModel.Grid dataItem) : base(formPage, dataItem)
        {
        }

        /// <summary>
        /// Returns the first form function whose PFPFID matches, or null when none does.
        /// </summary>
        protected Function GetFunction(string PFPFID)
        {
            return PageAdapter.Form.Functions.Find(f => f.PFPFID == PFPFID);
        }

        /// <summary>
        /// Returns every form function linked to the given data set, or an empty list when there
        /// are none.
        /// </summary>
        protected List<Function> GetDataSetFunctions(string DSPFID)
        {
            return PageAdapter.Form.Functions.FindAll(f => f.DSPFID == DSPFID);
        }

        protected override IViewDataContext CreateBindingContext()
        {
            // The assignment keeps the context in a field, because later handlers call methods
            // that exist only on GridDataContext.
            return gridDataContext = new GridDataContext(PageAdapter, DataItem);
        }

        public override List<ToolbarItem> CreateToolbarItems()
        {
            // The insert button is offered only when the context allows inline insert, and it
            // binds to the context's InsertCommand.
            if (gridDataContext.AllowInlineInsert)
            {
                ToolbarItem tbi = new ToolbarItem() { Name = Localization.GetText("InsertButton"), Icon = "Images/add.png" };
                tbi.SetBinding(ToolbarItem.CommandProperty, new Binding("InsertCommand"));
                tbi.BindingContext = DataContext;

                return new List<ToolbarItem>() { tbi };
            }
            return base.CreateToolbarItems();
        }

        protected override View CreateView()
        {
            var viewAdapters = new List<GridColumnAdapter>();
            // Sorts the data item's own column list in place by ascending Order, so the adapters
            // below, and any later reader of GridColumns, see that order.
            DataItem.GridColumns.Sort((a, b) => a.Order - b.Order);
            DataItem.GridColumns.ForEach(gc => viewAdapters.Add(new GridColumnAdapter(PageAdapter, PageAdapter.Form, DataItem, gc)));

            var templateAdapter = new GridViewDataTemplateAdapter(viewAdapters);

            var lv = new ListView();

            // The lambda reads lv.BindingContext when each cell is created, not now, so cells get
            // the list's context as it is at that time; the template adapter uses it to highlight
            // the selected row.
            DataTemplate dt = new DataTemplate(() => templateAdapter.CreateDataTemplate(lv.BindingContext));
            lv.HasUnevenRows = true;
            lv.BackgroundColor = Color.Transparent;
            lv.SeparatorVisibility = SeparatorVisibility.None;
            // IsGrouppingEnabled returns false, so the plain Source binding in the else branch is
            // the one applied.
            if (IsGrouppingEnabled)
            {
                lv.SetBinding(ListView.ItemsSourceProperty, new Binding("Source", converter: new GenericConverter<List<GridItemDataContext>, List<GrouppedList>>(value => DoGroupping(value))));
                lv.IsGroupingEnabled = IsGrouppingEnabled;
                lv.GroupDisplayBinding = new Binding("Caption");
            }
            else
            {
                lv.SetBinding(ListView.ItemsSourceProperty, new Binding("Source"));
            }
            // Two-way, so taps update the context's SelectedItem and the context can also set the
            // selection.
            lv.SetBinding(ListView.SelectedItemProperty, new Binding("SelectedItem", BindingMode.TwoWay));

            // The list and the wait message are bound to the same flag, with the wait message
            // inverted, so only one of them shows.
            lv.SetBinding(ListView.IsVisibleProperty, new Binding("ListIsVisible"));
            // The header is the grid context itself, so its label can bind to Source.Count and
            // show the formatted record count at the top of the list.
            lv.Header = DataContext;
            lv.HeaderTemplate = new DataTemplate(() => {
                var footer = FormFactory.CreateLabel(null, null, FormFactory.LabelStyle.Subtle);
                footer.HorizontalOptions = LayoutOptions.End;
                footer.SetBinding(Label.TextProperty, new Binding("Source.Count", converter: new GenericConverter<int, string>(value => Localization.GetText("RecordsCountFormatted", value))));

                var footerContainer = new ContentView() { Content = footer };
                footerContainer.Padding = new Thickness(10);

                return footerContainer;
            });

            // Every tap hands the grid's DSPFID to the context's HandleSelectedItem.
            lv.ItemTapped += async (s, e) => await gridDataContext.HandleSelectedItem(DataItem.DSPFID);

            lv.ItemTemplate = dt;

            View output = FormFactory.WrapToStackLayout(StackOrientation.Vertical,
                                FormFactory.WrapToStackLayout(StackOrientation.Horizontal, CreateSearchBar()),
                                lv,
                                CreateWaitLabel(),
                                CreateLoadingView());
            output.VerticalOptions = LayoutOptions.FillAndExpand;

            // Non-Windows platforms get a light grey background behind the whole block.
            if (Device.OS != TargetPlatform.Windows)
            {
                output.BackgroundColor = Color.FromHex("f0f0f0");
            }

            return output;
        }

        /// <summary>
        /// Returns false, so CreateView never takes the grouping branch and does not reach
        /// DoGroupping.
        /// </summary>
        bool IsGrouppingEnabled
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Groups rows by the upper-cased first character of the first column's value, and a null
        /// value is grouped under a single space. Groups keep the order in which their first row
        /// appears: values "apple", "Bob", "avocado" give group "A" (apple, avocado) followed by
        /// group "B". A null source gives null.
        /// </summary>
        List<GrouppedList> DoGroupping(List<GridItemDataContext> source)
        {
            if (source == null)
            {
                return null;
            }

            // Requires at least one grid column, because First throws on an empty sequence.
            FENDANIA.DataModel.GridColumn firstColumn = DataItem.GridColumns.ToList().First();
            List<GrouppedList> output = new List<GrouppedList>();
            foreach (var item in source)
            {
                string groupCaption = (item.Record.GetFieldValue(firstColumn.FieldName) ?? " ").ToUpper().First().ToString();
                GrouppedList groupOfGI = output.Find(x => x.Caption == groupCaption);
                if (groupOfGI == null)
                {
                    groupOfGI = new GrouppedList() { Caption = groupCaption };
                    output.Add(groupOfGI);
                }

                groupOfGI.Add(item);
            }
            return output;
        }

        protected View CreateSearchBar()
        {
            searchBar = FormFactory.CreateSearchBar(null);
            searchBar.HorizontalOptions = LayoutOptions.FillAndExpand;
            searchBar.SetBinding(SearchBar.IsVisibleProperty, new Binding("SearchBarVisible"));
            searchBar.Placeholder = Localization.GetText("SearchText");
            // Filtering runs when search is pressed, not on every keystroke.
            searchBar.SearchButtonPressed += async (s, e) => await gridDataContext.FilterFor(searchBar.Text);
            // Clearing the text resets the filter by passing null, without waiting for a search
            // press.
            searchBar.TextChanged += async (sender, e) => {
                if (string.IsNullOrEmpty(e.NewTextValue))
                {
                    await gridDataContext.FilterFor(null);
                }
            };
            View barcodeButton = FormFactory.CreateImageButton("Images/barcode", null, null, new Command(async () =>
            {
                // The scanned code goes through GS1BarcodeTool.ConvertGS1Barcode, is placed in the
                // search bar and is filtered on at once.
                searchBar.Text=GS1BarcodeTool.ConvertGS1Barcode(await FormPageAdapter.ScanBarcode(PageAdapter.Page));
                await gridDataContext.FilterFor(searchBar.Text);
            }));
            // The scan button appears only when the barcode service reports that it is available.
            barcodeButton.IsVisible = ServiceLocator.Instance.GetService<IBarcodeService>().IsAvailable();
            Xamarin.Forms.Grid output = new Xamarin.Forms.Grid();
            output.Padding = new Thickness(10, 0);
            // Column 0 stretches to hold the search bar, and column 1 sizes to the barcode button.
            output.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            output.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });
            output.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });

            output.Children.Add(barcodeButton, 1, 0);
            output.Children.Add(searchBar, 0, 0);

            // The wrapping grid is bound to the same SearchBarVisible flag as the bar, so the
            // barcode button hides with it.
            output.SetBinding(VisualElement.IsVisibleProperty, new Binding("SearchBarVisible"));
            return output;
        }

        private View CreateWaitLabel()
        {
            var waitLabel = FormFactory.CreateLabel(null, null, FormFactory.LabelStyle.Subtle);
            // Re-evaluated whenever Source changes; the value passed in is ignored and the text
            // comes from the current data set's counts.
            waitLabel.SetBinding(Label.TextProperty, new Binding("Source", converter: new GenericConverter<object, string>(v =>
            {
                int totalRows = PageAdapter.CurrencyManager.GetCurrentDataset(DataItem.DSPFID).RecordCount;
                int availableRows = PageAdapter.CurrencyManager.GetCurrentDataset(DataItem.DSPFID).Records.Count;
                // A total of zero or less, or a total equal to the loaded records, gives the
                // no-records message; otherwise fewer records were loaded than the data set
                // counts. For example, RecordCount 500 with 100 loaded records yields the too-many
                // message with 500, followed by the searchable field list.
                if ((totalRows <= 0) || (totalRows == availableRows))
                {
                    return Localization.GetText("NoRecordsFoundMessage");
                }
                return Localization.GetText("TooManyRecordsMessage", PageAdapter.CurrencyManager.GetCurrentDataset(DataItem.DSPFID).RecordCount) + System.Environment.NewLine + System.Environment.NewLine + GetSearchableColumnList();
            })));
            var waitContainer = new ContentView() { Content = waitLabel };
            waitContainer.Padding = new Thickness(10);
            waitContainer.HorizontalOptions = LayoutOptions.CenterAndExpand;
            waitContainer.VerticalOptions = LayoutOptions.Fill;

            var waitLayout = new ScrollView() { Content = waitContainer };
            // Uses inverted ListIsVisible, so this message shows exactly when the list is hidden.
            waitLayout.SetBinding(ScrollView.IsVisibleProperty, new Binding("ListIsVisible", mode: BindingMode.Default, converter: new BoolInvertConverter(true)));
            return waitLayout;
        }

        private string GetSearchableColumnList()
        {
            // Keeps visible field definitions (Hidden == 0) whose type is in the listed set and
            // turns each one into its search hint.
            List<string> search = PageAdapter.CurrencyManager.GetCurrentDataset(DataItem.DSPFID).Header.FieldDefs.FindAll(fd => new List<int>() { FieldDefType.ENUM, FieldDefType.SET, FieldDefType.TEXT, FieldDefType.CHAR, FieldDefType.VARCHAR, FieldDefType.EXP, FieldType.Int, FieldDefType.FLOAT }.Contains(fd.Type) && fd.Hidden == 0).ConvertAll(fd => fd.GetSearchHint());
            // Hints are sorted alphabetically and then joined one per line.
            search.Sort();
            return String.Join(System.Environment.NewLine, search);
        }

        private View CreateLoadingView()
        {
            Label loadingLabel;
            View output = FormFactory.WrapToStackLayout(StackOrientation.Vertical, FormFactory.CreateActivityIndicator(true), loadingLabel = FormFactory.CreateLabel(Localization.GetText("LoadingText"), null, FormFactory.LabelStyle.Subtle));
            loadingLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
            output.VerticalOptions = LayoutOptions.CenterAndExpand;
            // Shown only while the context reports GridIsBusy.
            output.SetBinding(View.IsVisibleProperty, new Binding("GridIsBusy"));
            return output;
        }

        public override bool IsScrollable
        {
            get { return true; }
        }

        public override int HorizontalWeight
        {
            // The largest possible weight, above the 60 and 30 returned by the memo and calendar
            // adapters.
            get { return int.MaxValue; }
        }

        public override bool Focus(bool noKeyboard)
        {
            // Focus succeeds only on a search bar that has been built, is enabled and is visible;
            // otherwise it returns false to tell the caller nothing was focused.
            if (searchBar != null && searchBar.IsEnabled && searchBar.IsVisible)
            {
                if (noKeyboard)
                {
                    // With noKeyboard, the attached IsFocusedNoKeyboard flag is set instead of
                    // calling Focus, and success is reported directly.
                    searchBar.SetValue(ViewEx.IsFocusedNoKeyboard, true);
                    return true;
                }
                else
                {
                    return searchBar.Focus();
                }
            }
            return false;
        }

        /// <summary>
        /// One group for the grouped list: the rows that share a caption, with Caption bound as the
        /// group header.
        /// </summary>
        public class GrouppedList : List<GridItemDataContext>
        {
            public string Caption { get; set; }
        }
    }
}
