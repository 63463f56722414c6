/*
 * Shows one FormPage per TabAdapter and sends progress calls (Begin, SetMessage, End) and the
 * IsBusy state on to every child page. Replacing the tabs disposes the previous adapters. IsBusy
 * is copied to the children whenever it changes and right after new tabs are set. Cancellation is
 * reported once the page has no Parent.
 */
using Xamarin.Forms;
using System.Collections.Generic;
using Xamarin.Forms.Internals;

namespace FENDANIA
{
    public class FormTabbedPage : TabbedPage, IOperationProgress, IFormAdapter
    {
        public FormPageAdapter PageAdapter { get; set; }
        public FormTabbedPage()
        {
            BackgroundColor = Color.White;
            // On UWP the tab and bar colours are left at their platform defaults.
            if (Device.RuntimePlatform != Device.UWP)
            {
                SelectedTabColor = Theme.Red;
                BarBackgroundColor = Theme.White;
                BarTextColor = Theme.Blue;
            }
        }
        public List<TabAdapter> adapters { get; private set; }
        public void SetTabs(List<TabAdapter> tabAdapters)
        {
            // The old pages are removed and their adapters disposed before the new list is
            // adopted. The list is kept by reference, so later changes the caller makes to it show
            // up in adapters.
            Children.Clear();
            if (adapters != null)
            {
                adapters.ForEach(ta => ta.Dispose());
            }
            adapters = tabAdapters;
            tabAdapters.ForEach(ta => Children.Add(new FormPage { BindingContext = ta }));

            // New children start with their own IsBusy value, so the page's current state is
            // pushed to them here.
            UpdatePageIsBusy();
        }


        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
            if(propertyName == IsBusyProperty.PropertyName)
            {
                UpdatePageIsBusy();
            }
        }

        public void SetMessage(string message)
        {
            Children.ForEach(c => ((IOperationProgress)c).SetMessage(message));
        }

        public void Begin()
        {
            Children.ForEach(c => ((IOperationProgress)c).Begin());
        }

        public void End()
        {
            Children.ForEach(c => ((IOperationProgress)c).End());
        }

        /// <summary>
        /// This becomes true once the page has been detached from its parent.
        /// </summary>
        public bool IsCancelled => Parent == null;

        private void UpdatePageIsBusy()
        {
            Children.ForEach(c => c.IsBusy = IsBusy);
        }
    }
}
