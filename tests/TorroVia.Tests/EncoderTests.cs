using System.IO;
using TorroVia.Encoding;
using Xunit;

namespace TorroVia.Tests
{
	public class EncoderTests
	{
		[Fact]
		public void Base64RoundTripThroughInterfaces()
		{
			byte[] data = new byte[300];
			for( int i = 0; i < data.Length; i++ )
			{
				data[i] = (byte)(i * 7);
			}
			IEncoder encoder = new Base64Encoder();
			IDecoder decoder = new Base64Decoder();
			MemoryStream encoded = new MemoryStream();
			encoder.Encode(new MemoryStream(data), encoded);
			MemoryStream decoded = new MemoryStream();
			decoder.Decode(new MemoryStream(encoded.ToArray()), decoded);
			Assert.Equal(data, decoded.ToArray());
		}
	}
}
