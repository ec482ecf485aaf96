/*
 * A storage unit whose contents live in a growable MemoryStream.
 */
using System.IO;

namespace TorroVia.Storage
{
	public class MemoryStorageUnit : StorageUnit
	{
		public MemoryStorageUnit()
		{
			_stream = new MemoryStream();
		}
	}
}
