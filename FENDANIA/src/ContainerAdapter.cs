/*
 * Lays out a page's containers in one main grid. Non-scrollable items of each container are packed
 * into rows by horizontal weight, and each scrollable item gets its own star-sized row. Adapters
 * are built on the first CreateLayout call and reused afterwards. The content itself is built only
 * in the SizeChanged handler, and is rebuilt only when the new width maps to a different total row
 * weight. A one-unit separator row goes between containers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace FENDANIA
{
    public class ContainerAdapter
    {
        /// <summary>
        /// Used for grid padding and for row and column spacing; rows with captions use 4 less
        /// between caption and content.
        /// </summary>
        private const int Spacing = 8;
        /// <summary>
        /// The total weight the grid was last laid out for; SizeChanged compares against it to skip
        /// rebuilds when the width changes but the total does not.
        /// </summary>
        private int? currentTotalWeight = null;
        /// <summary>
        /// The adapters for each container's items, in sorted order; null until the first
        /// CreateLayout, then kept for later calls.
        /// </summary>
        private List<List<IViewAdapter>> containerViewAdapters = null;

        public List<FENDANIA.DataModel.Container> Containers { get; private set; }



        private Random r = new Random();

        public ContainerAdapter(List<FENDANIA.DataModel.Container> containers)
        {
            this.Containers = containers;
        }

        /// <summary>
        /// Row capacity in weight units: 30 on phones, 60 on tablets, and on desktop and TV 30 for
        /// each started 600 of width. For example, a width of 1300 gives (1300/600 + 1) * 30 = (2 +
        /// 1) * 30 = 90. Idioms not listed fall back to 30.
        /// </summary>
        private int GetTotalWeight(double parentWidth)
        {
            switch (Device.Idiom)
            {
                case TargetIdiom.Phone:
                    return 30;
                case TargetIdiom.Tablet:
                    return 60;
                case TargetIdiom.Desktop:
                    return ((int)parentWidth / 600 + 1) * 30;
                case TargetIdiom.TV:
                    return ((int)parentWidth / 600 + 1) * 30;
            }
            return 30;
        }

        /// <summary>
        /// Appends one container to mainGrid. Non-scrollable items come first, packed left to right
        /// into row grids with a caption row above a content row. Each scrollable item then follows
        /// in a row of its own.
        /// </summary>
        private void AddContainerLayout(FormPageAdapter pageAdapter, double parentWidth, ContentPage contentPage, Grid mainGrid, List<IViewAdapter> adapters, bool isFirstContainer, bool isCaptionContainer)
        {
            var nonScrollablesGrid = new Grid()
            {
                Padding = new Thickness(Spacing, Spacing),
            };

            nonScrollablesGrid.RowSpacing = Spacing;
            nonScrollablesGrid.ColumnSpacing = 0;



            int weightSum = 0;
            Grid rowGrid = null;
            int column = 0;
            int total = GetTotalWeight(parentWidth);

            adapters.FindAll(a => a != null && !a.IsScrollable).ForEach(adapter =>
            {
                // A new row starts for the first item, or when the next item would push the sum
                // past the total. With a total of 30, for example, buttons of 30 get one row each
                // and tiles of 10 sit three to a row. An item heavier than the total still gets a
                // row to itself.
                if (rowGrid == null || weightSum + adapter.HorizontalWeight > total)
                {
                    // Pads the row being closed; for the first item rowGrid is null and FillRow
                    // does nothing.
                    FillRow(rowGrid, total, weightSum);

                    rowGrid = new Grid()
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                    };
                    rowGrid.RowSpacing = 0;
                    weightSum = 0;
                    column = 0;

                    rowGrid.ColumnDefinitions = new ColumnDefinitionCollection();
                    rowGrid.RowDefinitions = new RowDefinitionCollection
                    {
                        new RowDefinition {Height = new GridLength(1, GridUnitType.Auto)},
                        new RowDefinition {Height = new GridLength(1, GridUnitType.Auto)}
                    };

                    // Each row grid takes a new auto-height row at the last index of the container
                    // grid.
                    nonScrollablesGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
                    nonScrollablesGrid.Children.Add(rowGrid, 0, nonScrollablesGrid.RowDefinitions.Count - 1);

                }

                // The star width equals the weight, so an item of 10 next to one of 20 takes a
                // third of the row.
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(adapter.HorizontalWeight, GridUnitType.Star) });
                rowGrid.ColumnSpacing = Spacing;
                rowGrid.Padding = new Thickness(Spacing, 0);
                var caption = adapter.GetOrCreateCaption();
                if (caption != null)
                {
                    // A row with any caption gets a tighter gap between its caption and content
                    // rows.
                    rowGrid.RowSpacing = Spacing - 4;
                    rowGrid.Children.Add(caption, column, 0);
                }

                var content = adapter.GetOrCreateContent();
                if (content != null)
                {
                    content.VerticalOptions = LayoutOptions.Start;
                    rowGrid.Children.Add(content, column, 1);
                }

                weightSum += adapter.HorizontalWeight;
                column++;

            }
            );

            // The last row is padded here because the loop only pads a row when a following item
            // closes it.
            FillRow(rowGrid, total, weightSum);

            //Add the non-scrollable items for this container
            if (nonScrollablesGrid.RowDefinitions.Count > 0)
            {
                // The caption container keeps its natural height and does not scroll; any other
                // container takes a star row and scrolls its packed rows.
                mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, (isCaptionContainer ? GridUnitType.Auto : GridUnitType.Star)) });
                mainGrid.Children.Add(isCaptionContainer ? nonScrollablesGrid : new ScrollView { Content = nonScrollablesGrid }, 0, mainGrid.RowDefinitions.Count - 1);

            }

            //Add the scrollable items for this container
            adapters.FindAll(a => a != null && a.IsScrollable).ForEach(adapter =>
            {
                // Each scrollable adapter takes its own star row, sharing the leftover height with
                // other star rows, and is not wrapped in a ScrollView.
                mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                mainGrid.Children.Add(adapter.GetOrCreateContent(), 0, mainGrid.RowDefinitions.Count - 1);
            }
            );
        }

        /// <summary>
        /// Adds empty star columns as wide as the row's narrowest column until the weight reaches
        /// the total, so a short row keeps its items at the widths a full row would give. For
        /// example, with a total of 30 and one tile of 10, columns are added at sizes 10 and 20,
        /// making three columns of 10, and the tile fills a third of the width.
        /// </summary>
        private void FillRow(Grid rowGrid, int total, int weightSum)
        {
            // Only a started row with space left is padded; full and overfull rows are left as
            // they are.
            if (rowGrid != null && total - weightSum > 0)
            {
                var w = rowGrid.ColumnDefinitions.ToList().OrderBy(o => o.Width.Value).First().Width.Value;
                for (var size = (double)weightSum; size < total; size += w)
                {
                    rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
                }
            }

        }

        /// <summary>
        /// Returns a grid that stays empty until it first gets a positive width, because all
        /// content is added in the SizeChanged handler. Later calls reuse the adapters created by
        /// the first call.
        /// </summary>
        public View CreateLayout(FormPageAdapter pageAdapter, ContentPage page)
        {

            var mainGrid = new Grid()
            {
                RowSpacing = 0.0,
                ColumnSpacing = 0.0
            };
            // the new grid is still empty, so its first width lays it out
            currentTotalWeight = null;

            //On first run, get the AdapterLists
            if (this.containerViewAdapters == null)
            {
                this.containerViewAdapters = new List<List<IViewAdapter>>();
                this.Containers.ForEach(c =>
                {
                    // Sorts each container's items in place by Order, so the lists in Containers
                    // are reordered too.
                    c.Items.Sort((a, b) => a.Order - b.Order);

                    // One adapter per item, created through the factory; AddContainerLayout skips
                    // null entries.
                    containerViewAdapters.Add(c.Items.ConvertAll(i => ViewAdapter<FENDANIA.DataModel.ContainerItem, View>.CreateAdapter(pageAdapter, i)));

                });
            }

            mainGrid.SizeChanged += (object sender, EventArgs e) =>
            {
                // Ignores the zero widths reported before the first layout pass.
                if (mainGrid.Width > 0)
                {
                    // A width that maps to the same total leaves the layout alone; on a tablet,
                    // for example, every width gives 60, so only the first positive size builds
                    // the content.
                    if (currentTotalWeight == GetTotalWeight(mainGrid.Width))
                    {
                        return;
                    }
                    currentTotalWeight = GetTotalWeight(mainGrid.Width);

                    // The whole grid is cleared and rebuilt, and the views are fetched again
                    // through GetOrCreateCaption and GetOrCreateContent.
                    mainGrid.Children.Clear();
                    mainGrid.RowDefinitions.Clear();
                    mainGrid.ColumnDefinitions.Clear();

                    // The first container is treated as the caption container only when another
                    // container follows it, so a single container is laid out as a scrolled star
                    // row.
                    for (int containerI = 0; containerI < this.containerViewAdapters.Count; containerI++)
                    {
                        //Create main grid for this container
                        this.AddContainerLayout(pageAdapter, mainGrid.Width, page, mainGrid, this.containerViewAdapters[containerI], containerI == 0, containerI == 0 && containerI < containerViewAdapters.Count - 1);

                        //Add a spacer for all containers except the last one
                        if (containerI < this.Containers.Count - 1)
                        {
                            // The spacer test uses Containers.Count, which equals the adapter
                            // list's count because both come from the same list.
                            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
                            mainGrid.Children.Add(
                                new BoxView
                                {
                                    HeightRequest = 1,
                                    HorizontalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand,
                                    StyleId= "SeparatorStyleId",
                                },
                                0, mainGrid.RowDefinitions.Count - 1);
                        }
                    }

                }

            };

           

            return mainGrid;
        }
    }
}
