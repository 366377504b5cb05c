using System;
using System.IO;
using System.Linq;
using System.Text;
using CyviRel.Win32Api.IO;
using Xunit;

namespace ConnectorLibs.Tests
{
	public class LongPathFileTests : IDisposable
	{
		/// <summary>
		/// Each test gets its own tree, because xUnit builds a new instance per test.
		/// </summary>
		readonly string root = Path.Combine(Path.GetTempPath(), "longpath-" + Guid.NewGuid().ToString("N"));
		readonly string deep;

		public LongPathFileTests()
		{
			// Four 80-character folder names put the files beyond the classic 260-character limit.
			deep = root;
			for (int i = 0; i < 4; i++)
				deep = Path.Combine(deep, new string((char)('a' + i), 80));
			Directory.CreateDirectory(Path.Combine(deep, "sub"));
			File.WriteAllText(Path.Combine(deep, "report.txt"), "quarterly figures");
		}

		public void Dispose()
		{
			Directory.Delete(root, true);
		}

		[Fact]
		public void FilesWithLongPathsAreEnumeratedReadCopiedMovedAndDeleted()
		{
			Assert.True(deep.Length > 260);
			var folder = new NativeDirectoryInfo(deep);

			Assert.Equal(new[] { "report.txt", "sub" }, folder.EnumerateFileSystemInfos().Select(i => i.Name).OrderBy(n => n));
			Assert.Equal("sub", folder.GetDirectories().Single().Name);
			var file = folder.GetFiles().Single();
			// WriteAllText writes UTF-8 without a byte order mark, so the 17 characters are 17
			// bytes.
			Assert.Equal(17, file.Length);
			Assert.Equal(Path.Combine(deep, "report.txt"), file.FullName);
			// The file's directory is the fourth folder, named with 'd'.
			Assert.Equal(new string('d', 80), file.Directory.Name);

			using (var reader = new StreamReader(file.Open(FileMode.Open)))
				Assert.Equal("quarterly figures", reader.ReadToEnd());

			var copy = Path.Combine(deep, "sub", "copy.txt");
			NativeFile.Copy(file.FullName, copy);
			Assert.True(NativeFile.Exists(copy));

			var moved = new NativeFileInfo(copy);
			moved.MoveTo(Path.Combine(deep, "moved.txt"));
			Assert.False(NativeFile.Exists(copy));
			// After a move, the exact name is read from the new location.
			Assert.Equal("moved.txt", moved.GetExactName());
			Assert.Equal("quarterly figures", File.ReadAllText(Path.Combine(deep, "moved.txt")));

			moved.Delete();
			// Sub is empty again by now. A folder that still has entries cannot be deleted.
			new NativeDirectoryInfo(Path.Combine(deep, "sub")).Delete();
			Assert.Equal(new[] { "report.txt" }, new NativeDirectoryInfo(deep).EnumerateFileSystemInfos().Select(i => i.Name));
		}

		[Fact]
		public void MovedFilesAndFoldersReportTheirNewNameAndPlace()
		{
			var file = new NativeFileInfo(Path.Combine(deep, "report.txt"));
			Assert.Equal("report.txt", file.Name);
			Assert.Equal(deep, file.DirectoryName);
			file.MoveTo(Path.Combine(deep, "sub", "moved.txt"));
			Assert.Equal("moved.txt", file.Name);
			Assert.Equal(Path.Combine(deep, "sub"), file.DirectoryName);

			var folder = new NativeDirectoryInfo(Path.Combine(deep, "sub"));
			Assert.Equal(new string('d', 80), folder.Parent.Name);
			folder.MoveTo(Path.Combine(root, "sub"));
			Assert.Equal(Path.GetFileName(root), folder.Parent.Name);
		}

		[Fact]
		public void MissingEntriesAndWrongKindsFail()
		{
			var missing = new NativeFileInfo(Path.Combine(deep, "missing.txt"));
			Assert.False(missing.Exists);
			Assert.Throws<FileNotFoundException>(() => missing.Length);
			Assert.Throws<FileNotFoundException>(() => missing.Delete());
			// Copy does not overwrite, so copying a file onto itself fails.
			Assert.Throws<IOException>(() => NativeFile.Copy(Path.Combine(deep, "report.txt"), Path.Combine(deep, "report.txt")));
			Assert.Throws<DirectoryNotFoundException>(() => new NativeDirectoryInfo(Path.Combine(deep, "none")).EnumerateFiles().ToList());
			// A file object for a folder, or a folder object for a file, is refused when it is
			// created.
			Assert.Throws<ArgumentException>(() => new NativeFileInfo(deep));
			Assert.Throws<ArgumentException>(() => new NativeDirectoryInfo(Path.Combine(deep, "report.txt")));
			Assert.Throws<IOException>(() => new NativeDirectoryInfo(deep).Delete());
		}

		[Fact]
		public void FoldersKnowTheirParentAndRootAndFilesTheirTimesAndReadOnlyFlag()
		{
			// The trailing separator is ignored, so the parent is still the 'c' folder.
			var folder = new NativeDirectoryInfo(deep + Path.DirectorySeparatorChar);
			Assert.Equal(new string('c', 80), folder.Parent.Name);
			Assert.Equal(Path.GetPathRoot(deep), folder.Root.FullName);
			Assert.Null(folder.Root.Parent);

			var file = new NativeFileInfo(Path.Combine(deep, "report.txt"));
			var written = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
			file.LastWriteTimeUtc = written;
			// Refresh re-reads from disk, so the assertion sees the stored time.
			file.Refresh();
			Assert.Equal(written, file.LastWriteTimeUtc);
			// A local time is refused. Only UTC is accepted.
			Assert.Throws<ArgumentException>(() => file.LastWriteTimeUtc = DateTime.Now);

			file.IsReadOnly = true;
			Assert.True(new NativeFileInfo(file.FullName).IsReadOnly);
			// Clearing the flag again keeps a read-only file from blocking the recursive delete in
			// Dispose.
			file.IsReadOnly = false;
			Assert.False(new NativeFileInfo(file.FullName).IsReadOnly);
		}
	}
}
