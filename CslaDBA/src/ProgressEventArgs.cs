/*
 * Carries progress for an event: a start, an end, a current step and a message, all of which can
 * be changed after construction.
 */
using System;

namespace CslaDBA
{
	/// <summary>
	/// Summary description for ProgressEventArgs.
	/// </summary>
	public class ProgressEventArgs : EventArgs
	{
		/// <summary>
		/// The constructor takes the step first, before start and end. So new ProgressEventArgs(2,
		/// 0, 10, "x") gives ProgressStep 2, ProgessStart 0 and PogressEnd 10.
		/// </summary>
		public ProgressEventArgs(int step, int start, int end, string message)
		{
			this.progressStart = start;
			this.progressStep = step;
			this.progressEnd = end;
			this.progressMessage = message;
		}
		private int progressStart;
		public int ProgessStart
		{
			get{ return this.progressStart; }
			set{ this.progressStart = value; }

		}
		private int progressEnd;
		public int PogressEnd
		{
			get{ return this.progressEnd; }
			set{ this.progressEnd = value; }
		}
		private int progressStep;
		public int ProgressStep
		{
			get{ return this.progressStep; }
			set{ this.progressStep = value; }
		}
		private string progressMessage;
		public string ProgressMessage
		{
			get{ return this.progressMessage; }
			set{ this.progressMessage = value; }
		}
	}
}
