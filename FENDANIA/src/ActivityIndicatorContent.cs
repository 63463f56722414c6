/*
 * Builds a semi-transparent overlay that holds a white frame with a spinning image above a message
 * label, and lets callers show it, hide it and change its text. Show starts an endlessly repeating
 * rotation and Hide stops it by the same animation name, so the two calls must be paired.
 */
using CorePCL;
using Xamarin.Forms;

namespace FENDANIA
{
    public class ActivityIndicatorContent : ContentView
	{
		private Label messageLabel;
		private Frame frame;
		private ContentView content;
		private Image spinnerImage;

		public ActivityIndicatorContent(string message)
		{
			spinnerImage = new Image
			{
				Source = "Images/spinner.png",
				HorizontalOptions = LayoutOptions.Center,
				Aspect = Aspect.AspectFit,
				WidthRequest = 30,
				HeightRequest = 30
			};

			// The label is assigned inside this call so that messageLabel is already set when the
			// next line uses it.
			StackLayout stackVertical = FormFactory.WrapToStackLayout(StackOrientation.Vertical, spinnerImage, messageLabel = FormFactory.CreateLabel(message, null, FormFactory.LabelStyle.Subtle));

			messageLabel.HorizontalOptions = LayoutOptions.Center;
			stackVertical.VerticalOptions = LayoutOptions.CenterAndExpand;

			// Useful to keep border while animation exceeds the cross
			stackVertical.IsClippedToBounds = false;

			stackVertical.Padding = new Thickness(12);
			stackVertical.Spacing = 20;

			frame = new Frame
			{
				Content = stackVertical,
				HasShadow = false,
				HorizontalOptions = LayoutOptions.Center,
				WidthRequest = 320,
				VerticalOptions = LayoutOptions.Center,
				BackgroundColor = Color.White
			};

			frame.IsClippedToBounds = false;

			content = new ContentView
			{
				Content = frame
			};

			content.Padding = new Thickness(24);
			// A light gray at 0.2 alpha, so the page underneath stays faintly visible around the
			// frame.
			content.BackgroundColor = Color.FromRgba(0.8, 0.8, 0.8, 0.2);
			Content = content;
		}

		public void Show()
		{
			IsVisible = true;
			// Each 2000 ms cycle maps progress d from 0 to 1 onto 0 to 360 degrees, with a tick
			// every 16 ms. The repeat callback always returns true, so the rotation restarts until
			// AbortAnimation("rotation") in Hide stops it.
			spinnerImage.Animate("rotation", (d) => {
				spinnerImage.Rotation = 360 * d;
			}, 16, 2000, null, null, () => true);
		}

		public void Hide()
		{
			IsVisible = false;
			spinnerImage.AbortAnimation("rotation");
		}

		public void SetMessage(string message)
		{
			// Marshals the update to the UI thread, so background work can call it. Text sent
			// while the overlay is hidden is dropped, not queued.
			Device.BeginInvokeOnMainThread(() =>
			{
				if (IsVisible && messageLabel != null)
				{
					messageLabel.Text = message;
				}
			});
		}
	}
}
