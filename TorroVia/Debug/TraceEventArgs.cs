/*
 * Carries one traced block: a direction plus a byte range, given as buffer, offset and size, which
 * consumers write unchanged.
 */
using System;
using System.Text;

namespace TorroVia.Debug
{
	public class TraceEventArgs : EventArgs
	{
		#region Class Members

		private TraceDirection _direction = TraceDirection.Neutral;
		private byte[] _buffer = null;
		private int _offset = 0;
		private int _size = 0;
		
		#endregion		// Class Members
		
		#region Class Constructors

		public TraceEventArgs(TraceDirection direction, byte[] buffer, int offset, int size)
		{
			_direction = direction;
			// The array is stored by reference, so changes made to it before the consumers run
			// show up in the trace.
			_buffer = buffer;
			_offset = offset;
			_size = size;
		}
		
		/// <summary>
		/// The message is converted with the platform default encoding, and the range covers all of
		/// the converted bytes.
		/// </summary>
		public TraceEventArgs(TraceDirection direction, string message)
		{
			_direction = direction;
			_buffer = System.Text.Encoding.Default.GetBytes(message);
			_offset = 0;
			_size = _buffer.Length;
		}
		
		#endregion		// Class Constructors
		
		#region Class Properties

		public TraceDirection Direction
		{
			get { return _direction; }
		}
		
		public byte[] Buffer
		{
			get { return _buffer; }
		}
		
		public int Offset
		{
			get { return _offset; }
		}
		
		public int Size
		{
			get { return _size; }
		}
		
		#endregion		// Class Properties
	}
}
