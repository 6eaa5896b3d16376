namespace CslaDBA
{
	/// <summary>
	/// Interface to be implemented by a provider that wishes to 
	/// report progress
	/// </summary>
	public interface IProgressProvider
	{
		/// <summary>
		/// Reports progress as a percentage together with a message.
		/// </summary>
		void ReportProgress(int percentage, string progressMessage);
	}
}
