/*
 * Holds a stream name constant written as GUID text.
 */
namespace Sollaza.MacDrive.MainApp.Services.MacDriveAPI
{
	internal static class StreamNames
	{
		public const string HFS_INFORMATION_STREAM_FILENAME = "{4DD19184-ACE2-11CF-BBF2-444553540000}";
	}
}
