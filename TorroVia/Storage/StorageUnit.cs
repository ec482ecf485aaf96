/*
 * Provides a base for storage that acts as a Stream by passing every read, write, seek and length
 * call to the protected _stream that a subclass supplies. Each override first checks _disposed and
 * throws a plain Exception once Dispose has run. Close calls the virtual Dispose, so a subclass
 * override, such as one that deletes a file, runs however the unit is closed.
 */
using System;
using System.IO;

namespace TorroVia.Storage
{
	public abstract class StorageUnit : Stream, IDisposable
	{
		/// <summary>
		/// Set by the subclass constructor; the overrides use it without a null check.
		/// </summary>
		protected Stream _stream = null;
		/// <summary>
		/// Set only by Dispose; after that, every Stream member below throws.
		/// </summary>
		protected bool _disposed = false;

		public StorageUnit(){}

		/// <summary>
		/// Only marks the unit disposed; subclasses that hold resources override it and then call
		/// this base.
		/// </summary>
		public virtual void Dispose()
		{
			_disposed = true;
		}

		/// <summary>
		/// Closing the unit as a stream, or disposing a reader or writer around it, disposes it.
		/// </summary>
		public override void Close()
		{
			Dispose();
		}

		#region "Stream overrides"

		public override bool CanRead
		{
			get
			{
				if (!_disposed)
				{
					return _stream.CanRead;
				}
				throw new Exception("StorageUnit object has already been disposed.");
			}
		}

		public override bool CanSeek
		{
			get
			{
				if (!_disposed)
				{
					return _stream.CanSeek;
				}
				throw new Exception("StorageUnit object has already been disposed.");
			}
		}

		public override bool CanWrite
		{
			get
			{
				if (!_disposed)
				{
					return _stream.CanWrite;
				}
				throw new Exception("StorageUnit object has already been disposed.");
			}
		}


		public override long Position
		{
			get
			{
				if (!_disposed)
				{
					return _stream.Position;
				}
				throw new Exception("StorageUnit object has already been disposed.");
			}
			set
			{
				if (!_disposed)
				{
					// The value goes straight to the inner stream, which does any range checking.
					_stream.Position = value;
					return;
				}
				throw new Exception("StorageUnit object has already been disposed.");
			}
		}

		public override long Length
		{
			get
			{
				if (!_disposed)
				{
					return _stream.Length;
				}
				throw new Exception("StorageUnit object has already been disposed.");
			}
		}

		public override void Flush()
		{
			if (!_disposed)
			{
				_stream.Flush();
				return;
			}
			throw new Exception("StorageUnit object has already been disposed.");
		}

		public override int Read(byte[] buffer, int offset, int size)
		{
			if (!_disposed)
			{
				return _stream.Read(buffer, offset, size);
			}
			throw new Exception("StorageUnit object has already been disposed.");
		}

		public override void Write(byte[] buffer, int offset, int size)
		{
			if (!_disposed)
			{
				_stream.Write(buffer, offset, size);
				return;
			}
			throw new Exception("StorageUnit object has already been disposed.");
		}

		public override void SetLength(long length)
		{
			if (!_disposed)
			{
				_stream.SetLength(length);
				return;
			}
			throw new Exception("StorageUnit object has already been disposed.");
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			if (!_disposed)
			{
				return _stream.Seek(offset, origin);
			}
			throw new Exception("StorageUnit object has already been disposed.");
		}

		#endregion

	}
}
