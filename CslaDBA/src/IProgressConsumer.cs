namespace CslaDBA
{
	/// <summary>
	/// Interface to be implemented by a class that wishes to 
	/// consume progress event messages from ProgressBatchProzessor
	/// </summary>
	public interface IProgressConsumer
	{
		/// <summary>
		/// Called for each progress event the consumer receives.
		/// </summary>
		void OnProgress(ProgressEventArgs pea);
	
	}
}
