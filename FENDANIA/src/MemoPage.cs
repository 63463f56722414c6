using System;
using Xamarin.Forms;

namespace FENDANIA
{
	/// <summary>
	/// An Editor Memo Page for editing Memo
	/// </summary>
	public class MemoPage : ContentPage
	{
		private Editor editor;

		/// <summary>
		/// Instantiate a new memo page
		/// </summary>
		public MemoPage()
		{
			editor = new Editor();

			Content = new ScrollView
			{
				Content = editor
			};

			editor.SetBinding(Editor.TextProperty, new Binding("Text"));
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			editor.Focus();

			editor.Completed += this.Editor_Completed;
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();

			editor.Completed -= this.Editor_Completed;
		}

		private void Editor_Completed(object sender, EventArgs e)
		{
			Navigation.PopModalAsync();
		}
	}
}
