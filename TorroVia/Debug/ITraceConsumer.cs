namespace TorroVia.Debug
{
	/// <summary>
	/// Debug.ITraceConsumer is required by any component that
	/// can consume a Debug.ITraceSupplier component.
	/// Debug.ITraceSupplier components generate trace calls to Debug.ITraceConsumer
	/// components. The consuming class will write the data into a text file, byte
	/// file, application logger, etc. based upon the direction attribute parameter.
	/// Typically the data will be appended to the log file.
	/// </summary>
	public interface ITraceConsumer
	{
		/// <summary>
		/// Gets and/or Sets the prompt text to be used when Trace Direction is Sending.
		/// </summary>
		string SendPrompt
		{
			// Implementers use this prompt to mark data traced with TraceDirection.Sending.
			get;
			set;
		}

		/// <summary>
		/// Gets and/or Sets the prompt text to be used when Trace Direction is Receiving.
		/// </summary>
		string ReceivePrompt
		{
			// Implementers use this prompt to mark data traced with TraceDirection.Receiving.
			get;
			set;
		}

		/// <summary>
		/// Gets and/or Sets the prompt text to be used when the
		/// Trace Direction is Neutral.
		/// </summary>
		string NeutralPrompt
		{
			// Implementers use this prompt for data traced with TraceDirection.Neutral.
			get;
			set;
		}
	}
}
