using System.IO;

namespace TorroVia.Encoding
{
	/// <summary>
	/// Simple interface for reading from a source stream, encoding,
	/// and writing the encoded values to a destination stream.
	/// The interface supports streaming and does not maintain
	/// references to the streams once an operation is complete.
	/// This interface does not require buffered streams.
	/// Source and destination must be valid.
	/// </summary>
	public interface IEncoder
	{
		///<summary>
		/// Causes an encode to occur from a source stream to a destination stream.
		/// This interface does not require buffered streams.
		///</summary>
		void Encode(Stream source, Stream destination);

		///<summary>
		/// Accesses the default mime-type for the encoder.
		/// This feature usually allows the encoder to be employed more simply as its properties
		/// can be inspected by the calling component.
		///</summary>
		string MimeType
		{
			// Callers read this to choose an encoder without knowing its type.
			get;
		}
	}
}
