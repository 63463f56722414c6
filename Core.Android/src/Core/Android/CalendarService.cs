using System;
using Android.Content;
using CorePCL;

namespace Core.Android
{
	public class CalendarService : ICalendarService
	{
		private Context context;

		public CalendarService(Context context)
		{
			this.context = context;
		}

		//source: https://stackoverflow.com/questions/3721963/how-to-add-calendar-events-in-android
		public void ImportEvent(string title, string description, string location, bool allDay, DateTime start, DateTime end)
		{
			Intent intent = new Intent(Intent.ActionEdit);
			intent.SetType("vnd.android.cursor.item/event");
			intent.PutExtra("beginTime", Helpers.GetUnixTimeStampMiliseconds(start));
			intent.PutExtra("endTime", Helpers.GetUnixTimeStampMiliseconds(end));
			intent.PutExtra("title", title);
			intent.PutExtra("allDay", allDay);
			intent.PutExtra("description", description);
			intent.PutExtra("eventLocation", location);

			try
			{
				context.StartActivity(intent);
			}
			catch (Exception ex)
			{
				//I could not found better way to check whether the any application exist or not in case.
				//So try to import it.
			}
		}
	}
}
