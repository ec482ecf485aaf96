/*
 * Ordered list of AsnObjectBase items backed by an ArrayList. It holds the top-level objects of
 * AsnApplication and the children of sequences and sets. GetEnumerator lets foreach walk the items
 * in insertion order, which is the order in which they are encoded.
 */
using System;
using System.Collections;

namespace TorroVia.Encoding.Asn
{
	public class AsnObjectCollection
	{
		#region Class Members

		private ArrayList _objects = new ArrayList();
		
		#endregion		// Class Members
		
		#region Class Constructors
		
		public AsnObjectCollection()
		{
		}
		
		#endregion			// Class Constructors
		
		#region Class Properties
		
		public int Count
		{
			get { return _objects.Count; }
		}
		
		public bool IsSynchronized
		{
			get { return _objects.IsSynchronized; }
		}

		public object SyncRoot
		{
			get { return _objects.SyncRoot; }
		}
		#endregion			// Class Properties

		#region Interface IEnumerable

		public IEnumerator GetEnumerator()
		{
			return _objects.GetEnumerator();
		}

		#endregion		// Interface IEnumerable

		#region Class Methods

		public void CopyTo(Array array, int index)
		{
			_objects.CopyTo(array, index);
		}
		
		public AsnObjectBase this[int index]
		{
			get 
			{
				// An out-of-range index throws IndexOutOfRangeException instead of the
				// ArgumentOutOfRangeException that ArrayList raises.
				if (index > -1 && index < _objects.Count)
				{
					return (AsnObjectBase)_objects[index];
				}
				else
				{
					throw new System.IndexOutOfRangeException();
				}
			}
		}

		public void Add(AsnObjectBase asnobject)
		{
			_objects.Add(asnobject);
		}

		public void Clear()
		{
			_objects.Clear();
		}
		
		public void Remove(int index)
		{
			if (index > -1 && index < _objects.Count)
			{
				_objects.RemoveAt(index);
			}
			else
			{
				throw new System.IndexOutOfRangeException();
			}
		}

		public void Remove(AsnObjectBase asnobject)
		{
			// Removes the first item equal to the argument, and does nothing if no item matches.
			_objects.Remove(asnobject);
		}
		
		#endregion		// Class Methods
	}
}
