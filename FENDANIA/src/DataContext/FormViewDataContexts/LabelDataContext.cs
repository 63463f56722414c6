/*
 * Data context for label items. When the item's Action is the timer action, it keeps bindings
 * refreshing while the page is shown by re-announcing CurrentRecord every 100 ms.
 */
using System;
using Xamarin.Forms;
using FENDANIA.DataModel;
using System.Threading.Tasks;
using FENDANIA.BindingConverter;

namespace FENDANIA.DataContext.FormViewDataContexts
{
    public class LabelDataContext : FieldViewDataContext<FENDANIA.DataModel.Label>
    {
        public override async Task RaiseDataPropertiesChanged()
        {
            await base.RaiseDataPropertiesChanged();
        }
        /// <summary>
        /// Shared by the page-show handler and the timer callback. The callback returns this flag,
        /// so clearing it stops the timer at its next tick. A timer that a later start replaced
        /// (its number is no longer the last one) stops at its next tick too.
        /// </summary>
        private bool updateTimerRunning;
        private int updateTimerStarts;
		public LabelDataContext(FormPageAdapter formPage, FENDANIA.DataModel.Label dataItem)
            : base(formPage, dataItem)
        {
            PageAdapter.OnPageShowChanged += (sender, e) =>
            {
                //Start and stop a timer to update the time on the Timer field.
				if (DataItem.Action == "QIMobile.Timer") //If the action is the Timer, we start the timer. Otherwise, upon leaving, we set the flag to False. 
                {
                    if (PageAdapter.PageIsShown)
                        StartTimer();
                    else
                        updateTimerRunning = false;
                }
            };
        }

        private void StartTimer()
        {
            //This should only be done when the page is shown
            updateTimerRunning = true;
            var start = ++updateTimerStarts;
            // Device.StartTimer repeats the callback for as long as it returns true. Each tick,
            // about ten per second, queues a property change on the main thread, and only labels
            // tied to a field definition raise it.
            Device.StartTimer(TimeSpan.FromMilliseconds(100), 
           () => {
               Device.BeginInvokeOnMainThread(() =>
               {
				   //Fire this event to reset the time
				   if (GetFieldDef() != null)
						RaisePropertyChanged(nameof(CurrentRecord));
               });
               return updateTimerRunning && start == updateTimerStarts;
           });
        }
    }
}
