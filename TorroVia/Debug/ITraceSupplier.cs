using System;

namespace TorroVia.Debug
{
	/// <summary>
	/// Debug.TraceDirection defines if the trace is Neutral, Sending, or Receiving.
	/// </summary>
	public enum TraceDirection { Neutral = 0, Sending = 1, Receiving = 2 };

	/// <summary>
	/// Debug.ITraceSupplier is required by any component that is required to generate data
	/// to be consumed by a Debug.ITraceConsumer component. Typically this data will be
	/// written to the Trace Console, a text file, byte file, application logger, etc.
	/// The Trace Direction describes an implied prompt rather than writing out the
	/// data. An implimentation of a Debug.ITraceConsumer component with a given direction
	/// given by Direction may write "&lt;sent&gt;" "&lt;received&gt;"  or coloring of the text to
	/// identify it. Hence, the implied use of "ChatterBox text".
	/// </summary>
	public delegate void TraceEventHandler(object sender, TraceEventArgs e);

	/// <summary>
	/// Debug.ITraceSupplier interface allows integrated use of Trace and Debug components.
	/// </summary>
	public interface ITraceSupplier
	{
		/// <summary>
		/// Gets and/or Sets the Trace event handler, when set or reset.
		/// </summary>
		event TraceEventHandler Trace;
	}
}
