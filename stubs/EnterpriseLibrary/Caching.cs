// Stand-in for Microsoft Enterprise Library Caching (Microsoft.Practices.EnterpriseLibrary.Caching):
// behaves as the library does when no cache manager is configured.
using System.Configuration;

namespace Microsoft.Practices.EnterpriseLibrary.Caching
{
	public interface ICacheManager
	{
		void Add(string key, object value);
		object GetData(string key);
	}

	public static class CacheFactory
	{
		/// <summary>No cache manager can be configured here, so this always fails as the library does without one.</summary>
		public static ICacheManager GetCacheManager()
		{
			throw new ConfigurationErrorsException("No cache manager is configured (cachingConfiguration)");
		}
	}
}
