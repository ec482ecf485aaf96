/*
 * Holds an ordered list of SecBuffer entries and converts it to and from the native SecBufferDesc
 * layout. ToPtr builds one block containing the descriptor header, then the array of buffer
 * headers, then every buffer's bytes. FromIntPtr copies the buffers back into managed arrays after
 * an SSPI call, and Free releases the block. Callers in ClientUtil keep the order ToPtr, SSPI
 * call, FromIntPtr, Free, because FromIntPtr reads memory that Free releases.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using SSPI = TorroVia.Security.SspiProxy.SSPI;

namespace TorroVia.Security
{
	/// <summary>
	/// Wrapper class for SecBufferDesc structures
	/// </summary>
	internal class SecBufferDesc : CollectionBase
	{
		internal SecBufferDesc()
		{
		}
		internal SecBuffer this[int index]
		{
			get
			{
				return (SecBuffer)this.InnerList[index];
			}
		}
		internal void Add(uint type, byte[] buffer)
		{
			this.Add(new SecBuffer(type, buffer));
		}
		internal void Add(SecBuffer secbuffer)
		{
			this.InnerList.Add(secbuffer);
		}
		internal IntPtr ToPtr()
		{
			/*
			typedef struct _SecBuffer {
				unsigned long cbBuffer;
				unsigned long BufferType;
				PVOID pvBuffer;
			} SecBuffer;

			typedef struct _SecBufferDesc {
				unsigned long ulVersion;
				unsigned long cBuffers;
				PSecBuffer pBuffers;
			} SecBufferDesc,*PSecBufferDesc;
			*/

			IntPtr pointer = IntPtr.Zero;
			// Each header is two 4-byte fields plus a pointer, so on 64-bit it is 4 + 4 + 8 = 16
			// bytes; every buffer header below has the same size.
			int headersize = Marshal.SizeOf(typeof(uint)) * 2 + IntPtr.Size;
			int size = headersize;
			size += this.InnerList.Count * ((Marshal.SizeOf(typeof(uint)) * 2 + IntPtr.Size));
			// Example on 64-bit with two buffers, the first holding 5 bytes and the second null:
			// 16 + 2 × 16 = 48, so the first buffer's data starts at offset 48 and the total size
			// is 53; the null buffer keeps offset 0, which is never used.
			int dataoffset = size;
			int[] offsets = new int[this.InnerList.Count];

			int j = 0;
			foreach( SecBuffer secbuffer in this.InnerList )
			{
				if( secbuffer.Data != null )
				{
					size += secbuffer.Data.Length;
					offsets[j] = dataoffset;
					dataoffset += secbuffer.Data.Length;
				}
				j++;
			}

			pointer = Marshal.AllocHGlobal(size);
			// Version 0 goes at offset 0, the buffer count at offset 4, and at offset 8 a pointer
			// to the header array that directly follows the descriptor.
			Marshal.WriteInt32(pointer, 0, 0);
			Marshal.WriteInt32(pointer, 4, this.InnerList.Count);
			Marshal.WriteIntPtr(pointer, 8, new IntPtr(pointer.ToInt64() + headersize));
			j = 0;
			int itemheaderoffset = headersize;

			foreach( SecBuffer item in this.InnerList )
			{
				if( item.Data != null && item.Data.Length > 0 )
				{
					Marshal.WriteInt32(pointer, itemheaderoffset, item.Data.Length);
					Marshal.WriteInt32(pointer, itemheaderoffset+4, (int)(item._type));
					Marshal.WriteIntPtr(pointer, itemheaderoffset+8, new IntPtr(pointer.ToInt64() + offsets[j]));
					Marshal.Copy(item.Data, 0, new IntPtr(pointer.ToInt64() + offsets[j]), item.Data.Length);
				}
				else
				{
					// Null or empty buffers are written with length zero and a null pointer, but
					// their type is still set.
					Marshal.WriteInt32(pointer, itemheaderoffset, 0);
					Marshal.WriteInt32(pointer, itemheaderoffset+4, (int)(item._type));
					Marshal.WriteIntPtr(pointer, itemheaderoffset+8, IntPtr.Zero);
				}
				itemheaderoffset += Marshal.SizeOf(typeof(uint)) * 2 + IntPtr.Size;
				j++;
			}
			return pointer;
		}
		/// <summary>
		/// Returns null for a zero pointer. Otherwise it copies each buffer's bytes into a new
		/// array, so the result outlives Free. A buffer with zero length or a null pointer becomes
		/// an empty array, never null, which is why ClientUtil reads Data.Length on the result
		/// without checking for null.
		/// </summary>
		internal static SecBufferDesc FromIntPtr(IntPtr ptr)
		{
			SecBufferDesc sbd = null;
			if( ptr != IntPtr.Zero )
			{
				sbd = new SecBufferDesc();
				int count = Marshal.ReadInt32(ptr, 4);
				IntPtr buffers = Marshal.ReadIntPtr(ptr, 8);
				int offset = 0;
				int length = 0;
				int type = 0;
				for( int i = 0; i < count; i++ )
				{
					length = Marshal.ReadInt32(buffers, offset);
					type = Marshal.ReadInt32(buffers, offset+4);
					if( length > 0 )
					{
						IntPtr pointer = Marshal.ReadIntPtr(buffers, offset+8);
						if( pointer != IntPtr.Zero )
						{
							byte[] bytes = new byte[length];
							Marshal.Copy(pointer, bytes, 0, length);
							sbd.Add((uint)type, bytes);
						}
						else
						{
							sbd.Add((uint)type, new byte[0]);
						}
					}
					else
					{
						sbd.Add((uint)type, new byte[0]);
					}
					offset += Marshal.SizeOf(typeof(uint)) * 2 + IntPtr.Size;
				}
			}
			return sbd;
		}
		/// <summary>
		/// Passes each buffer's data pointer, as it stands after the SSPI call, to
		/// FreeContextBuffer, then releases the block that ToPtr allocated.
		/// </summary>
		internal static void Free(IntPtr secbuffer)
		{
			int count = Marshal.ReadInt32(secbuffer, 4);
			IntPtr buffers = Marshal.ReadIntPtr(secbuffer, 8);

			int offset = 0;
			IntPtr pointer = IntPtr.Zero;

			for( int i = 0; i < count; i++ )
			{
				pointer = Marshal.ReadIntPtr(buffers, offset+8);
				SSPI.FreeContextBuffer(pointer);
				offset += Marshal.SizeOf(typeof(uint)) * 2 + IntPtr.Size;
			}
			Marshal.FreeHGlobal(secbuffer);
		}
	}
}
