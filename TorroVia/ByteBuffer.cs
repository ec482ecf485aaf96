using System;

namespace TorroVia
{
	/// <summary>
	/// Provides capability for accumulating byte information. This class is
	/// intended to accumulate and manage byte stream arrays incrementally
	/// on the variable block size byte array base.
	/// This class was developed and designed to be used for accumulating
	/// TCP blocks to be searched for the beginning and ending of messages.
	/// It has also been used for manipulating large blocks of data
	/// such as documents (HTTP).
	/// </summary>
	public class ByteBuffer
	{
		/// <summary>
		/// Creates an instance of the buffer automatic byte array buffer management.
		/// </summary>
		public ByteBuffer()
		{ }

		/// <summary>
		/// Creates an instance of the buffer and initializes with
		/// references to a preallocated byte array.
		/// If copy is set to true then the buffer (byte array)
		/// will be copied and thereafter managed by ByteBuffer automatically.
		/// </summary>
		public ByteBuffer(byte[] buffer, bool copy)
		{
			// With copy false the caller's array is used in place, with no spare room, so the
			// first Write that grows it moves the data to a new array.
			if(buffer != null)
			{
				if(buffer.Length > 0)
				{
					if(copy)
					{
						ResizeIfNeeded(buffer.Length);
						Memory.Copy(buffer, 0, _buffer, 0, buffer.Length);
						_datasize = buffer.Length;
					}
					else
					{
						_buffer = buffer;
						_datasize = _buffer.Length;
						_buffersize = _datasize;
					}
				}
			}
		}
		/// <summary>
		/// Creates an instance of the buffer and initializes with
		/// the specified byte array buffer region by copying
		/// the specified region in the buffer (byte array).
		/// </summary>
		public ByteBuffer(byte[] buffer, int offset, int count)
		{
			if(buffer != null)
			{
				if(count > 0)
				{
					ResizeIfNeeded(count);
					Memory.Copy(buffer, offset, _buffer, 0, count);
					_datasize = count;
				}
			}
		}

		/// <summary>
		/// Resizes the buffer if needed to append appropriately according
		/// to the AllocationBlockSize.
		/// </summary>
		private void ResizeIfNeeded(int amountneeded)
		{
			// Growth is measured against the data size, not against the position, so a Write after
			// Position has been moved back can ask for more space than it needs.
			int freespace = _buffersize - _datasize;

			// Compare it to see if it fits... if not then resize
			if(amountneeded > freespace)
			{
				int shortfall = amountneeded - freespace;
				// The result is always at least one block larger than the shortfall. For example
				// with a 1024-byte block, needing 10 bytes with 0 free allocates 1024.
				int blocksneeded = ((shortfall / _blocksize) + 1);

				int tmpsize = _buffersize + (blocksneeded * _blocksize);
				byte[] tmpbuffer = new byte[tmpsize];

				if(_buffer != null)
				{
					// Copy the buffer to the new if it is there.  It doesn't
					// have to be as this could be a call from the constructor
					Memory.Copy(_buffer, 0, tmpbuffer, 0, _datasize);
				}

				// Ok, we are done.  Assign
				_buffer = tmpbuffer;
				_buffersize = tmpsize;
			}
		}

		/// <summary>
		/// Gets or sets the current position of the internal byte array
		/// used to keep track of the output writes and input reads.
		/// The position resets during clear or a constructor call.
		/// </summary>
		public int Position
		{
			get
			{
				return _position;
			}
			set
			{
				// Values outside 0 to Length are ignored without raising an error.
				if( value > -1 && value <= _datasize )
				{
					_position = value;
				}
			}
		}

		/// <summary>
		/// Gets the size of the data contained during the output or
		/// the last read operation.
		/// </summary>
		public int Length
		{
			get
			{
				return _datasize;
			}
		}

		/// <summary>
		/// Gets the size of the internal byte array allocated automatically or
		/// through the constructor call.
		/// </summary>
		public int Allocated
		{
			get
			{
				return _buffersize;
			}
		}

		/// <summary>
		/// Gets or sets the allocation block size allocated internally by ByteBuffer
		/// to control the amount of memory reserve allocated for output or input reads.
		/// </summary>
		public int AllocationBlockSize
		{
			get
			{
				return _blocksize;
			}
			set
			{
				// The value is not checked. Zero makes the next resize divide by zero.
				_blocksize = value;
			}
		}

		/// <summary>
		/// Gets or sets Byte at the index specified.
		/// </summary>
		public byte this[int index]
		{
			get
			{
				byte val = 0;
				// Only the upper bound is checked. A negative index reaches the array and makes it
				// throw IndexOutOfRangeException instead.
				if(_buffer != null && index < _datasize)
				{
					val = _buffer[index];
				}
				else
				{
					ArgumentOutOfRangeException e = new
						ArgumentOutOfRangeException("index",index,"Out of Range");

					throw e;
				}

				return val;
			}
			set
			{
				if(_buffer != null && index < _datasize)
				{
					_buffer[index] = value;
				}
				else
				{
					ArgumentOutOfRangeException e = new
						ArgumentOutOfRangeException("index",index,"Out of Range");

					throw e;
				}
			}
		}

		///<summary>
		/// Resets current byte buffer position to beginning.
		///</summary>
		public void Reset()
		{
			_position = 0;
		}

		///<summary>
		/// Clears the buffer.
		///</summary>
		public void Clear()
		{
			Reset();
			_datasize = 0;
		}
		/// <summary>
		/// Writes a region of a byte array into the buffer.
		/// </summary>
		public void Write(byte[] buffer, int offset, int size)
		{
			if(buffer != null)
			{
				// Writing starts at Position, so bytes before the end are overwritten and data
				// grows only past the old length.
				ResizeIfNeeded(size);
				Memory.Copy(buffer, offset, _buffer, _position, size);
				_position += size;

				if(_position > _datasize)
				{
					_datasize = _position;
				}
			}
		}

		/// <summary>
		/// Writes a byte array into the buffer.
		/// </summary>
		public void Write(byte[] buffer)
		{
			if(buffer != null)
			{
				Write(buffer, 0, buffer.Length);
			}
		}

		/// <summary>
		/// Writes a single byte into the buffer.
		/// </summary>
		public void Write(byte val)
		{
			byte[] buf = new byte[1];
			buf[0] = val;
			Write(buf);
		}

		/// <summary>
		/// Reads specified number of bytes into buffer from the current buffer position.
		/// Returns the number of bytes read or 0 (zero) value.
		///
		/// The amount read is returned.
		/// </summary>
		public int Read(byte[] buffer, int offset, int size)
		{
			int amtread = 0;

			if(_buffer != null)
			{
				// Once Position reaches Length, reads return 0 rather than throwing.
				if(_position < _datasize)
				{
					amtread = _datasize - _position;
					if(amtread > size)
					{
						amtread = size;
					}

					Memory.Copy(_buffer, _position, buffer, offset, amtread);
					_position += amtread;
				}
			}

			return amtread;
		}

		/// <summary>
		/// Reads the number of bytes needed to fill the passed array
		/// into buffer from the current buffer position.
		/// Returns the number of bytes read or 0 (zero) value.
		///
		/// The amount read is returned.
		/// </summary>
		public int Read(byte[] buffer)
		{
			int amtread = 0;

			if(buffer != null)
			{
				amtread = Read(buffer, 0, buffer.Length);
			}

			return amtread;
		}

		/// <summary>
		/// Reads the next buffer byte and returns it.
		/// </summary>
		public byte Read()
		{
			// At the end of the data this returns 0, the same as a stored zero byte. Check
			// Position against Length to tell them apart.
			byte val = 0;

			if(_buffer != null)
			{
				if(_position < _datasize)
				{
					val = _buffer[_position];
					_position++;
				}
			}

			return val;
		}

		/// <summary>
		/// Searches forward through the buffer for the occurrence of an array of bytes
		/// (representing a search token) starting at <c>startposition</c>.
		/// If the token is found then the first occurrence results in the home position
		/// of the token returned as a position.  If no token is found then a -1 is returned.
		/// </summary>
		public int Search(byte[] token, int startposition)
		{
			int index = -1;

			if(startposition < _datasize)
			{
				if(_buffer != null)
				{
					index = Memory.Search(_buffer, _datasize, startposition, token);
				}
			}

			return index;
		}

		/// <summary>
		/// Return a copy of the byte array from the current buffer
		/// starting at the position and size.  The position and size
		/// are not altered.
		/// </summary>
		public byte[] Copy(int startposition, int size)
		{
			byte[] buffer = null;

			// Returns null when the range does not lie within the data.
			if(startposition < _datasize)
			{
				if(startposition + size <= _datasize)
				{
					buffer = new byte[size];
					Memory.Copy(_buffer, startposition, buffer, 0, size);
				}
			}

			return buffer;
		}

		/// <summary>
		/// Behaves much like copy except that the data is removed from
		/// the current buffer starting at the position and size.
		/// The position and size are adjusted accordingly.
		/// </summary>
		public byte[] Cut(int startposition, int size)
		{
			byte[] buffer = Copy(startposition, size);

			if(buffer != null)
			{
				// The tail after the cut moves down to close the gap, and Position is pulled back
				// if it was past the new end.
				Memory.Copy(_buffer, startposition + size, _buffer, startposition,
					(_datasize - startposition - size));
				_datasize -= size;
				if(_position > _datasize)
				{
					_position = _datasize;
				}
			}

			return buffer;
		}

		private byte[] _buffer = null;
		private int _buffersize = 0;
		private int _datasize = 0;
		private int _position = 0;
		private int _blocksize = (1024 * 1);
	}
}
