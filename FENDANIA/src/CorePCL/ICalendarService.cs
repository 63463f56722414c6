/*
 * Contract for adding one event, with title, place and time span, to a calendar.
 */
using System;
namespace CorePCL
{
    public interface ICalendarService
    {
        void ImportEvent(string title, string description, string location, bool allDay, DateTime start, DateTime end);
    }
}
