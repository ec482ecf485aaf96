using System;
using System.IO;

namespace TorroVia.Storage
{
	public class FileStorageUnit : StorageUnit
	{
		public FileStorageUnit(string filename, bool persist)
		{
			_persist = persist;
			// FileMode.Create truncates an existing file with this name. The name is kept only
			// once the file is open, so a failed open leaves no file for the finalizer to delete.
			_stream = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite);
			_filename = filename;
		}

		~FileStorageUnit()
		{
			Cleanup();
		}

		public override void Dispose()
		{
			Cleanup();
			base.Dispose();
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Closes the stream and deletes the file unless persist was set. It can run from both
		/// Dispose and the finalizer; the finalizer is suppressed after Dispose.
		/// </summary>
		private void Cleanup()
		{
			if (_stream != null)
			{
				_stream.Close();
			}
			if (_filename != null && _filename.Length > 0 && _persist == false)
			{
				File.Delete(_filename);
			}
		}

		string _filename = "";
		bool _persist = false;
	}
}
