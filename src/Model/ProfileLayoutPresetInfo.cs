/*
 * Data for one preset layout: the title and source folder default to empty strings, while
 * IconDeviceId and PreviewImage start null.
 */
namespace ObdaRia.Model
{
	using System.Windows.Media.Imaging;

	public class ProfileLayoutPresetInfo
	{
		public string Title { get; set; } = "";

		public string SourceDirectory { get; set; } = "";

		/// <summary>
		/// When icon PNGs live in a different folder (e.g. keybot default images), this is the 18-key device id.
		/// </summary>
		public string IconDeviceId { get; set; }

		public BitmapImage PreviewImage { get; set; }
	}
}
