/*
 * Base for trace consumers. It hooks TraceEvent onto an ITraceSupplier's Trace event in the
 * constructor, and Start and Stop attach and detach that same handler. The _started flag keeps the
 * handler from being added twice, or removed when it is not attached.
 */
namespace TorroVia.Debug
{
	public abstract class TraceConsumerBase : ITraceConsumer
	{
		#region Class Members

		private TraceEventHandler _handler = null;
		private bool			  _started = false;
		private ITraceSupplier	  _supplier = null;
		
		#endregion			// Class Members

		#region Class Constructors

		public TraceConsumerBase(ITraceSupplier supplier)
		{
			// With a null supplier nothing is subscribed, and Start and Stop do nothing.
			if (supplier != null)
			{
				_supplier = supplier;
				// The delegate is kept so that Start and Stop reuse the same instance.
				_handler = new TraceEventHandler(this.TraceEvent);
				_supplier.Trace += _handler;
				_started = true;
			}
		}
		
		#endregion			// Class Constructors

		#region Interface ITraceConsumer
		
		public abstract string SendPrompt
		{
			get;
			set;
		}
		
		public abstract string ReceivePrompt
		{
			get;
			set;
		}

		public abstract string NeutralPrompt
		{
			get;
			set;
		}

		public void Start()
		{
			if (!_started)
			{
				if (_supplier != null)
				{
					_supplier.Trace += _handler;
					_started = true;
				}
			}
		}

		public void Stop()
		{
			if (_started)
			{
				if (_supplier != null)
				{
					_supplier.Trace -= _handler;
					_started = false;
				}
			}
		}

		public virtual void TraceEvent(object sender, TraceEventArgs e)
		{
		}
		
		#endregion			// Interface ITraceConsumer
	}
}
