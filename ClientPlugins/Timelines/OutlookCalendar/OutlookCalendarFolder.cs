/*
 * Holds one Outlook calendar folder's name and id as two plain, settable string properties.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendarFolder
	{
		private string folderName;
		public string Name { get => folderName; set => folderName = value; }
		private string folderId;
		public string Id { get => folderId; set => folderId = value; }
	}
}
