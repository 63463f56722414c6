/*
 * Base for tab builders: each subclass produces a tab's view for a page. Every instance reads the
 * localization manager from the running App's session when it is constructed.
 */
using System;
using Xamarin.Forms;
using Core.PCL;

namespace FENDANIA
{
    public abstract class TabAdapter : Core.PCL.DataContext, IDisposable
    {
        public LocalizationManager Localization = ((App)Application.Current).QISession.LocalizationManager;
        public IOperationProgress OperationProgress { get; set; }
        public TabAdapter()
        {

        }

        public abstract View CreateTabContent(ContentPage page);
        public virtual void Dispose()
        {

        }
    }
}
