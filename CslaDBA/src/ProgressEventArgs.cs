using System;

namespace CslaDBA
{
	/// <summary>
	/// Summary description for ProgressEventArgs.
	/// </summary>
	public class ProgressEventArgs : EventArgs
	{
		/// <summary>
		/// The argument order is step, start, end, which differs from the order of the properties,
		/// so callers must pass the step first.
		/// </summary>
		public ProgressEventArgs(int step, int start, int end, string message)
		{
			this.progessStart = start;
			this.progressStep = step;
			this.pogressEnd = end;
			this.progressMessage = message;
		}
		private int progessStart;
		public int ProgessStart
		{
			get{ return this.progessStart; }
			set{ this.progessStart = value; }

		}
		private int pogressEnd;
		public int PogressEnd
		{
			get{ return this.pogressEnd; }
			set{ this.pogressEnd = value; }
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
