/*
 * Imports a calendar entry stored as iCalendar text in a field into the device calendar through
 * the registered ICalendarService.
 */
using System;
using CorePCL;
using FENDANIA.DataModel;
using Xamarin.Forms;

namespace FENDANIA
{
    public class ICalDataContext : FieldViewDataContext<ContainerItem>
    {
        public ICalDataContext(FormPageAdapter pageAdapter, ContainerItem dataItem) : base(pageAdapter, dataItem)
        {
        }

        public Command ImportCommand
        {
            get
            {
                // Each read of the property returns a new command. Only the first event of the
                // parsed calendar is imported, and a null calendar or one with no events does
                // nothing.
                return new Command((a) => {
                    try
                    {
                        Calendar calendar = CorePCL.iCalReader.Parse(this.Text);
                        if (calendar != null && calendar.Events.Count > 0 )
                        {
                            Event theEvent = calendar.Events[0];
                            // Null summary, description or location are passed as empty strings.
                            ServiceLocator.Instance.GetService<ICalendarService>().ImportEvent(theEvent.Summary ?? string.Empty,
                                theEvent.Description ?? string.Empty,
                                theEvent.Location ?? string.Empty,
                                theEvent.IsAllday,
                                theEvent.Start,
                                theEvent.End);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from parsing or importing is shown as an alert that
                        // includes the exception message.
                        this.PageAdapter.MainNavigationPage.DisplayAlert(Localization.GetText("AppName"), Localization.GetText("ImportError", ex.Message), Localization.GetText("CancelButton"));
                    }
                });
            }
        }
    }
}
