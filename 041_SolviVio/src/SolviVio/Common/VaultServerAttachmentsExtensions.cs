using System.Linq;
using MFilesAPI;

namespace SolviVio.Common
{
	/// <summary>
	/// Extension methods for <see cref="VaultServerAttachments"/>
	/// </summary>
	public static class VaultServerAttachmentsExtensions
	{
		/// <summary>
		/// Returns the current attachment from the <see cref="VaultServerAttachments"/> collection
		/// </summary>
		/// <param name="attachments">Collection of attachments.</param>
		/// <returns>The current <see cref="VaultServerAttachment"/> or <see langword="null"/>.</returns>
		public static VaultServerAttachment GetCurrent(this VaultServerAttachments attachments)
		{
			// Null entries are skipped. If no attachment is marked current, the result is null.
			return attachments
				.Cast<VaultServerAttachment>()
				.FirstOrDefault(vsa => vsa != null && vsa.IsCurrent);
		}
	}
}
