/*
 * Hands out a new, empty in-memory storage unit per call; ignores state.
 */
namespace TorroVia.Storage
{
	public class MemoryStorageProvider : IStorageProvider
	{
		public MemoryStorageProvider(){}

		public StorageUnit GetStorageUnit(object state)
		{
			return new TorroVia.Storage.MemoryStorageUnit();
		}

	}
}
