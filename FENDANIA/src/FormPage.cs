/*
 * Hosts a tab's content in a page that overlays an activity indicator and a red no-internet
 * banner, and reports operation progress for the tab. Setting BindingContext to a TabAdapter
 * builds the layout and hands this page to the adapter as its IOperationProgress. Begin, End and
 * SetMessage are forwarded to the indicator. The page listens for connectivity changes only while
 * it is on screen.
 */
using CorePCL;
using Plugin.Connectivity;
using Xamarin.Forms;

namespace FENDANIA {
    public class FormPage : ContentPage, IOperationProgress, IFormAdapter
	{
		public FormPageAdapter PageAdapter { get; set; }

		private ActivityIndicatorContent activityIndicator;
		private View noInternetView;
		public LocalizationManager Localization = ((App)Application.Current).QISession.LocalizationManager;
		public FormPage()
		{
			this.BackgroundColor = Theme.White;

			noInternetView = CreateNoInternetView();
			UpdateNoInternetVisibility();

			Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);
		}

		private void UpdateNoInternetVisibility()
		{
			// When offline, the banner appears and then fades out over 3000 ms with CubicIn
			// easing, hiding itself at the end. Coming back online just hides it.
			noInternetView.IsVisible = !CrossConnectivity.Current.IsConnected;
			if (noInternetView.IsVisible)
			{
				noInternetView.Animate("hide", (double d) => {
					noInternetView.Opacity = 1.0 - d;
				}, 60, 3000, Easing.CubicIn, (double x, bool y) => {
					noInternetView.IsVisible = false;
				});
			}
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			// Paired with the unsubscribe in OnDisappearing, so a page that is off screen stops
			// reacting to connectivity changes.
			CrossConnectivity.Current.ConnectivityChanged += CrossConnectivity_Current_ConnectivityChanged;
		}

		private void CrossConnectivity_Current_ConnectivityChanged(object sender, Plugin.Connectivity.Abstractions.ConnectivityChangedEventArgs e)
		{
			UpdateNoInternetVisibility();
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			CrossConnectivity.Current.ConnectivityChanged -= CrossConnectivity_Current_ConnectivityChanged;
		}

		public void SetMessage(string message)
		{
			if (activityIndicator != null)
			{
				activityIndicator.SetMessage(message);
			}
		}

		public bool IsCancelled
		{
			get
			{
				// A page with no Parent counts as cancelled, so work started from it can stop once
				// the page is detached.
				return this.Parent == null;
			}
		}

		public void Begin()
		{
			if (activityIndicator != null)
			{
				activityIndicator.Show();
			}
		}

		public void End()
		{
			if (activityIndicator != null)
			{
				activityIndicator.Hide();
			}
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();

			// Any BindingContext that is not a TabAdapter throws here. The whole layout is rebuilt
			// on every binding-context change.
			TabAdapter tab = (TabAdapter)BindingContext;
			tab.OperationProgress = this;

			View content = tab.CreateTabContent(this);

			activityIndicator = new ActivityIndicatorContent(null);
			activityIndicator.IsVisible = false;
			activityIndicator.BindingContext = this;

			RelativeLayout principalRelativeLayout = new RelativeLayout();

			principalRelativeLayout.Children.Add(content,
				Constraint.Constant(0),
				Constraint.Constant(0),
				Constraint.RelativeToParent((RelativeLayout p) => p.Width),
				Constraint.RelativeToParent((RelativeLayout p) => p.Height));

			// Later children draw on top, so the stacking is content, then indicator, then banner.
			// A null height constraint gives the banner full width but its own natural height.
			principalRelativeLayout.Children.Add(activityIndicator,
				Constraint.Constant(0),
				Constraint.Constant(0),
				Constraint.RelativeToParent((RelativeLayout p) => p.Width),
				Constraint.RelativeToParent((RelativeLayout p) => p.Height));

			principalRelativeLayout.Children.Add(noInternetView,
				Constraint.Constant(0),
				Constraint.Constant(0),
				Constraint.RelativeToParent((RelativeLayout p) => p.Width),
				null);

			this.Content = principalRelativeLayout;
		}

		private View CreateNoInternetView()
		{
			ContentView contentView = new ContentView()
			{
				Content = new Label()
				{
					HorizontalOptions = LayoutOptions.Center,
					Text = Localization.GetText("NoInternet")
				},
				Padding = new Thickness(10),
				BackgroundColor = Theme.Red
			};

			return contentView;
		}
	}
}
