/*
 * Builds one ListView row cell from the grid's column adapters. The cell is a three-column grid:
 * left-position adapters are stacked in an Auto column, center ones are laid out in a Star column,
 * and right ones go in a final Auto column. Every CreateCellView call gets the same cellAdapters
 * list, and that list is then passed to the GridCell so each row's fields get that row's record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace FENDANIA
{
    public class GridViewDataTemplateAdapter
    {
        List<GridColumnAdapter> viewAdapters;

        public GridViewDataTemplateAdapter(List<GridColumnAdapter> viewAdapters)
        {
            this.viewAdapters = viewAdapters;
        }

        /// <summary>
        /// parentContext is the list's binding context; it is used only as the source of the
        /// SelectedItem highlight binding.
        /// </summary>
        public Cell CreateDataTemplate(object parentContext)
        {
            var outer = new Grid() { Padding = new Thickness(0, 0, 0, 0) };
            var cellAdapters = new List<IViewAdapter>();
            outer.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
            outer.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });
            outer.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            outer.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });

            var leftStack = new StackLayout() { Orientation = StackOrientation.Horizontal, VerticalOptions = LayoutOptions.Center };
            viewAdapters.FindAll(v => v.Position == GridColumnAdapter.ViewPosition.Left).ForEach(i => leftStack.Children.Add(i.CreateCellView(0, GridColumnAdapter.ViewPosition.Left, cellAdapters)));
            var rightStack = new StackLayout() { Orientation = StackOrientation.Horizontal, VerticalOptions = LayoutOptions.Center };
            viewAdapters.FindAll(v => v.Position == GridColumnAdapter.ViewPosition.Right).ForEach(i => rightStack.Children.Add(i.CreateCellView(0, GridColumnAdapter.ViewPosition.Left, cellAdapters)));

            var center = new Grid() { RowSpacing = 4 };
            center.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });

            var centerList = viewAdapters.FindAll(v => v.Position == GridColumnAdapter.ViewPosition.Center);
            // The first center column takes a row of its own, with Star height.
            if (centerList.Count > 0)
            {
                center.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });

                center.Children.Add(centerList[0].CreateCellView(0, GridColumnAdapter.ViewPosition.Left, cellAdapters), 0, center.RowDefinitions.Count - 1);
            }

            Grid centerRow = null;
            // The remaining center columns are paired into rows of at most two. The first view in
            // a row fills the width and is placed Left; the second sizes to its content and is
            // placed Right.
            for (int index = 1; index < centerList.Count; index++)
            {
                if (centerRow == null)
                {
                    centerRow = new Grid();
                    centerRow.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
                }

                centerRow.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, centerRow.Children.Count == 0 ? GridUnitType.Star : GridUnitType.Auto) });
                centerRow.Children.Add(centerList[index].CreateCellView(index, centerRow.Children.Count == 0 ? GridColumnAdapter.ViewPosition.Left : GridColumnAdapter.ViewPosition.Right, cellAdapters), centerRow.Children.Count, 0);
                // A row closes when it holds two views, when the column two ahead has
                // RelatePrevious set, or at the last column. With four center columns and none
                // related, the rows are [0], [1,2], [3]. If column 3 has RelatePrevious == 1,
                // column 1 closes alone at index 1, giving [0], [1], [2,3], so column 3 sits
                // beside column 2.
                if ((centerRow.Children.Count == 2) || (index + 2 < centerList.Count && centerList[index + 2].GridColumn.RelatePrevious == 1) || (index == centerList.Count - 1))
                {
                    center.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
                    center.Children.Add(centerRow, 0, center.RowDefinitions.Count - 1);
                    centerRow = null;
                }
            }
           
            outer.Children.Add(leftStack, 0, 0);
            outer.Children.Add(center, 1, 0);
            outer.Children.Add(rightStack, 2, 0);

            var output = new GridCell(cellAdapters);

            // Row opacity follows the item's Opacity property.
            outer.SetBinding(View.OpacityProperty, new Binding("Opacity"));
            output.View = new ContentView()
            {
                Content = new Frame()
                {
                    Padding = new Thickness(4),
                    Content = outer,
                    HasShadow = false
                },
                Padding = new Thickness(8, 4)
            };
            // Rebinding on each context change forces a fresh comparison when a cell receives a
            // new item. The row turns LightBlue when its item is the SelectedItem of parentContext
            // and is transparent otherwise.
            output.BindingContextChanged += (s, e) =>
            {
                output.View.SetBinding(View.BackgroundColorProperty, new Binding("SelectedItem", converter: new BindingConverter.GenericConverter<object, Color>((obj) => output.BindingContext != null && output.BindingContext == obj ? Theme.LightBlue : Color.Transparent), source: parentContext));
            };
            return output;
        }

    }
}
