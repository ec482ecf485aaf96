using System;

namespace TorroVia
{
	/// <summary>
	/// A class that is passed as a parameter to event handlers
	/// dealing with progress events.
	/// </summary>
	public class ProgressEventArgs : EventArgs
	{
		private int _minimum = 0;

		/// <summary>
		/// Creates a <see cref="ProgressEventArgs"/> object.
		/// </summary>
		/// <param name="minimum">The minimum possible progress value.</param>
		/// <param name="maximum">The maximum possible progress value.</param>
		/// <param name="step">The step value of progress.</param>
		/// <param name="progress">The current progress.</param>
		public ProgressEventArgs(int minimum, int maximum, int step, int progress) : base()
		{
			_minimum = minimum;
			_maximum = maximum;
			_step = step;
			_progress = progress;
		}
		
		/// <summary>
		/// Gets the minimum value of progress.
		/// </summary>
		/// <value>The minimum possible value of progress.</value>
		public int Minimum
		{
			get { return _minimum; }
		}

		private int _maximum = 0;

		/// <summary>
		/// Gets the maximum value of progress.
		/// </summary>
		/// <value>The maximum possible value of progress.</value>
		public int Maximum
		{
			get { return _maximum; }
		}

		private int _step = 0;

		/// <summary>
		/// Gets the step value of progress.
		/// </summary>
		/// <value>The step value of progress.</value>
		public int Step
		{
			get { return _step; }
		}

		private int _progress = 0;

		/// <summary>
		/// Gets the current progress value.
		/// </summary>
		/// <value>The current progress value.</value>
		public int Progress
		{
			get { return _progress; }
		}
	}
}
