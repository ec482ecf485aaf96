/*
 * Writes each trace event from an ITraceSupplier to a Stream passed in by the caller, framed with
 * the same prompts and optional CR LF as the file-based consumer. Subscription happens in the base
 * constructor, so events flow once construction finishes. This class never closes the stream.
 * WriteStream flushes after every block, so a prompt, its data and the trailing CR LF each reach
 * the stream as a separate flushed write. A null stream turns every event into a no-op.
 */
using System;
using System.IO;
using System.Text;

namespace TorroVia.Debug
{
	public class StreamTraceConsumer : TraceConsumerBase
	{
		#region Class Members
		
		private Stream	_stream = null;
		private byte[]  _sendprompt = null;
		private byte[]  _receiveprompt = null;
		private byte[]  _neutralprompt = null;
		private byte[]  _crlf = { 0x0d, 0x0a };	// CARRIAGE RETURN, LINE FEED
		private bool	_postCRLF = false;		// add crlf after each data block?

		#endregion			// Class Members

		#region Class Constructors

		public StreamTraceConsumer(Stream stream, ITraceSupplier supplier)
			: base(supplier)
		{
			// Null is accepted here, and WriteStream then skips every write.
			_stream = stream;
		}
		
		#endregion			// Class Constructors
		
		#region Class Properties

		#region Interface ITraceConsumer
		
		public override string SendPrompt
		{
			get 
			{ 
				string s = "";
				if (_sendprompt != null)
				{
					if (_sendprompt.Length > 0)
						s = System.Text.Encoding.Default.GetString(_sendprompt);
				}

				return s;
			}

			// Empty and null both clear the prompt, so no prompt bytes come before data traced
			// with the Sending direction.
			set 
			{ 
				if (value != null)
				{
					if (value.Length > 0)
						_sendprompt = System.Text.Encoding.Default.GetBytes(value);
					else
						_sendprompt = null;
				}
				else
				{
					_sendprompt = null;
				}
			}
		}
		
		public override string ReceivePrompt
		{
			get 
			{ 
				string s = "";
				if (_receiveprompt != null)
				{
					if (_receiveprompt.Length > 0)
						s = System.Text.Encoding.Default.GetString(_receiveprompt);
				}

				return s;
			}
		
			set 
			{ 
				if (value != null)
				{
					if (value.Length > 0)
						_receiveprompt = System.Text.Encoding.Default.GetBytes(value);
					else
						_receiveprompt = null;
				}
				else
				{
					_receiveprompt = null;
				}
			}
		}
		
		public override string NeutralPrompt
		{
			get 
			{ 
				string s = "";
				if (_neutralprompt != null)
				{
					if (_neutralprompt.Length > 0)
						s = System.Text.Encoding.Default.GetString(_neutralprompt);
				}

				return s;
			}
		
			set 
			{ 
				if (value != null)
				{
					if (value.Length > 0)
						_neutralprompt = System.Text.Encoding.Default.GetBytes(value);
					else
						_neutralprompt = null;
				}
				else
				{
					_neutralprompt = null;
				}
			}
		}
		
		public bool AddCarriageReturnLineFeed
		{
			get { return _postCRLF; }
			set	{ _postCRLF = value; }
		}
		
		#endregion			// Interface ITraceConsumer
		
		#endregion			// Class Properties

		#region Interface ITraceConsumer
		
		public override void TraceEvent(object sender, TraceEventArgs e)
		{
			switch (e.Direction)
			{
				case TraceDirection.Sending:
					if (_sendprompt != null)
						WriteStream(_sendprompt, 0, _sendprompt.Length);
					break;
				case TraceDirection.Receiving:
					if (_receiveprompt != null)
						WriteStream(_receiveprompt, 0, _receiveprompt.Length);
					break;
				case TraceDirection.Neutral:
					if (_neutralprompt != null)
						WriteStream(_neutralprompt, 0, _neutralprompt.Length);
					break;
			}

			// The data follows the prompt, and CR LF follows the data when
			// AddCarriageReturnLineFeed is set. For example, prompt "> " with data "ABC" produces
			// "> ABC\r\n".
			WriteStream(e.Buffer, e.Offset, e.Size);
			if (_postCRLF)
				WriteStream(_crlf, 0, _crlf.Length);
		}
		
		#endregion			// Interface ITraceConsumer

		#region Class Helper Methods
		
		private void WriteStream(byte[] buffer, int offset, int size)
		{
			if (_stream != null)
			{
				_stream.Write(buffer, offset, size);
				// Flushing after each block means a buffered stream shows each block as soon as it
				// is traced.
				_stream.Flush();
			}
		}
		
		#endregion			// Class Helper Methods
	}
}
