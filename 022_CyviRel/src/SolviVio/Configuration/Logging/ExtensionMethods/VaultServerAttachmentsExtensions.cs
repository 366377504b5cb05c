using System.Linq;
using MFilesAPI;

namespace SolviVio.Configuration.Logging.ExtensionMethods
{
	/// <summary>
	/// Extension classes for working with VAF classes that can be null.
	/// </summary>
	internal static class VaultServerAttachmentsExtensions
	{
		/// <summary>
		/// Gets the <see cref="VaultServerAttachment"/> that is the 
		/// active server attachment in <paramref name="attachments"/>.
		/// </summary>
		/// <param name="attachments">The instance to operate on.</param>
		/// <returns>Active <see cref="VaultServerAttachment"/> in <paramref name="attachments"/> or <see langword="null"/>.</returns>
		public static VaultServerAttachment GetCurrent(this VaultServerAttachments attachments)
			=> attachments?.Cast<VaultServerAttachment>().FirstOrDefault(vsa => vsa?.IsCurrent == true);
	}
}
