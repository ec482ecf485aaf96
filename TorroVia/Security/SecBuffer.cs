/*
 * Pairs an SSPI buffer type code with its bytes; SecBufferDesc packs these into native memory and
 * reads them back.
 */
namespace TorroVia.Security
{
	/// <summary>
	/// Wrapper class for SecBuffer structures,
	/// </summary>
	internal class SecBuffer
	{
		internal SecBuffer(uint type, byte[] data)
		{
			this._type = type;
			this._data = data;
		}
		internal SecBuffer()
		{
		}
		internal byte[] Data
		{
			get
			{
				return this._data;
			}
			set
			{
				this._data = value;
			}
		}
		internal uint _type = 0;
		private byte[] _data = null;
	}
}
