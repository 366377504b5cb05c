using System;
using System.IO;

namespace CyviRel.ExternalConnectors.NetworkFolderConnector
{
	/// <summary>
	/// The stream of downloaded file content: reads from the file stream and, when closed, runs the
	/// cleanup of its owner (closing the file and removing a temporary copy).
	/// </summary>
	internal class ContentStream : Stream
	{
		private readonly Stream inner;
		private Action onClose;

		public ContentStream( Stream inner, Action onClose )
		{
			this.inner = inner;
			this.onClose = onClose;
		}

		public override bool CanRead => this.inner.CanRead;
		public override bool CanSeek => this.inner.CanSeek;
		public override bool CanWrite => false;
		public override long Length => this.inner.Length;
		public override long Position { get => this.inner.Position; set => this.inner.Position = value; }
		public override void Flush() => this.inner.Flush();
		public override int Read( byte[] buffer, int offset, int count ) => this.inner.Read( buffer, offset, count );
		public override long Seek( long offset, SeekOrigin origin ) => this.inner.Seek( offset, origin );
		public override void SetLength( long value ) => throw new NotSupportedException();
		public override void Write( byte[] buffer, int offset, int count ) => throw new NotSupportedException();

		protected override void Dispose( bool disposing )
		{
			if ( disposing )
			{
				// Runs once, however many times the stream is closed.
				this.onClose?.Invoke();
				this.onClose = null;
			}
			base.Dispose( disposing );
		}
	}
}
