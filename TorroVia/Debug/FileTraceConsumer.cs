/*
 * Appends each trace event supplied by an ITraceSupplier to a file, preceded by a prompt chosen by
 * the event's direction and optionally followed by CR LF. The base constructor subscribes
 * TraceEvent to the supplier, so events can be written as soon as this constructor returns. Each
 * event reopens the file in append mode and closes it again, so no handle stays open between
 * events. Prompts are kept as bytes in the platform default encoding. Setting a prompt to null or
 * an empty string clears it, and its getter then returns an empty string.
 */
using System;
using System.IO;
using System.Text;

namespace TorroVia.Debug
{
	public class FileTraceConsumer : TraceConsumerBase
	{
		#region Class Members
		
		private string  _filename;
		private byte[]  _sendprompt = null;
		private byte[]  _receiveprompt = null;
		private byte[]  _neutralprompt = null;
		private byte[]  _crlf = { 0x0d, 0x0a };	// CARRIAGE RETURN, LINE FEED
		private bool	_postCRLF = false;		// add crlf after each data block?

		#endregion			// Class Members

		#region Class Constructors

		/// <summary>
		/// With overwrite true, creating and closing the file here truncates any earlier contents.
		/// With false, events are appended to whatever the file already holds.
		/// </summary>
		public FileTraceConsumer(string filename, bool overwrite, ITraceSupplier supplier)
			: base (supplier)
		{
			_filename = filename;
			if (overwrite)
			{
				FileStream fs = new FileStream(_filename, FileMode.Create, System.IO.FileAccess.Write);
				fs.Close();
			}
		}

		/// <summary>
		/// Defaults to overwriting the file.
		/// </summary>
		public FileTraceConsumer(string filename, ITraceSupplier supplier)
			: this (filename, true, supplier)
		{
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
			// FileMode.Append creates the file if it is missing, so the non-overwriting
			// constructor does not need to create it.
			FileStream fs = new FileStream(_filename, FileMode.Append, System.IO.FileAccess.Write);
			try
			{
				switch (e.Direction)
				{
					case TraceDirection.Sending:
						if (_sendprompt != null)
							fs.Write(_sendprompt, 0, _sendprompt.Length);
						break;
					case TraceDirection.Receiving:
						if (_receiveprompt != null)
							fs.Write(_receiveprompt, 0, _receiveprompt.Length);
						break;
					case TraceDirection.Neutral:
						if (_neutralprompt != null)
							fs.Write(_neutralprompt, 0, _neutralprompt.Length);
						break;
				}

				// Only the Size bytes starting at Offset are written, after the prompt for the
				// event's direction. A direction outside the three cases gets no prompt.
				fs.Write(e.Buffer, e.Offset, e.Size);
				if (_postCRLF)
					fs.Write(_crlf, 0, _crlf.Length);
			}
			finally
			{
				// Closing in finally releases the file even when a write throws.
				fs.Close();
			}
		}
		
		#endregion			// Interface ITraceConsumer
	}
}
