/*
 * Creates a zero-spacing Grid from weight arrays. A non-negative weight gives a star-sized column
 * or row, and a negative weight gives an Auto-sized one. For example, columnWeights {-1, 2, 1}
 * yields an Auto column followed by two star columns that share the remaining width 2:1.
 */
using System;
using Xamarin.Forms;

namespace FENDANIA
{
    public static class LayoutHelper
	{
		public static Grid CreateGrid(int[] columnWeights, int[] rowWeights)
		{
			Grid grid = new Grid()
			{
				ColumnSpacing = 0,
				RowSpacing = 0
			};

			for (int i = 0; i < columnWeights.Length; i++)
			{
				if (columnWeights[i] < 0)
				{
					grid.ColumnDefinitions.Add(new ColumnDefinition()
					{
						Width = new GridLength(Math.Abs(columnWeights[i]), GridUnitType.Auto)
					});
				}
				else
				{
					grid.ColumnDefinitions.Add(new ColumnDefinition()
					{
						Width = new GridLength(columnWeights[i], GridUnitType.Star)
					});
				}
			}

			for (int i = 0; i < rowWeights.Length; i++)
			{
				if (rowWeights[i] < 0)
				{
					grid.RowDefinitions.Add(new RowDefinition()
					{
						Height = new GridLength(Math.Abs(rowWeights[i]), GridUnitType.Auto)
					});
				}
				else
				{
					grid.RowDefinitions.Add(new RowDefinition()
					{
						Height = new GridLength(rowWeights[i], GridUnitType.Star)
					});
				}
			}

			return grid;
		}
	}
}
