/*
 * Provides a typed list of DestinationInfo items built on CollectionBase. Every method casts its
 * value and forwards it to the inner List. The nested enumerator wraps the base enumerator so that
 * foreach yields DestinationInfo values. Both copying constructors fill the new collection through
 * AddRange.
 */
using System;
using System.Collections;

namespace OpenNETCF.Net
{
	public class DestinationInfoCollection : CollectionBase 
	{
		/// <summary>
		/// Wraps the base enumerator and casts each element to DestinationInfo.
		/// </summary>
		public class Enumerator : IEnumerator
		{
			IEnumerator wrapped;

			public Enumerator(DestinationInfoCollection collection)
			{
				// The cast reaches CollectionBase.GetEnumerator. Calling the collection's own
				// hiding GetEnumerator here would build another Enumerator and recurse without
				// end.
				wrapped = ((CollectionBase)collection).GetEnumerator();
			}

			public DestinationInfo Current
			{
				get { return (DestinationInfo)wrapped.Current; }
			}

			object IEnumerator.Current
			{
				// The non-generic Current serves callers that hold only the IEnumerator interface.
				get { return (DestinationInfo)wrapped.Current; }
			}

			public bool MoveNext()
			{
				// Returns false once the end is passed; the wrapped enumerator also fails after
				// the list is modified.
				return wrapped.MoveNext();
			}


			public void Reset()
			{
				wrapped.Reset();
			}
		}

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the collection class. 
		/// </summary>
		public DestinationInfoCollection()
		{
		}

		/// <summary>
		/// Initializes a new instance of the collection class, 
		/// copying initial elements from an array of objects.
		/// </summary>
		/// <param name="items">An array of objects to copy to the collection. </param>
		public DestinationInfoCollection(DestinationInfo[] items)
		{
			AddRange(items);
		}
		
		/// <summary>
		/// Initializes a new instance of the collection class, 
		/// copying initial elements from another collection.
		/// </summary>
		/// <param name="items">A collection whose elements to copy into the new collection. </param>
		public DestinationInfoCollection(DestinationInfoCollection items)
		{
			AddRange(items);
		}

		#endregion
      
		#region Public Methods
		
		/// <summary>
		/// Copies the elements of an array to the end of the collection.
		/// </summary>
		/// <param name="items">An array of objects to add to the end of the collection.</param>
		public virtual void AddRange(DestinationInfo[] items)
		{
			// Items are added one at a time in array order; a null array throws.
			foreach(DestinationInfo obj in items)
				List.Add(obj);
		}
		
		/// <summary>
		/// Adds the elements of another collection to the end of the collection.
		/// </summary>
		/// <param name="items">collection containing objects to add to the end of the collection.</param>
		public virtual void AddRange(DestinationInfoCollection items)
		{
			// Passing this same collection throws, because adding items invalidates the enumerator
			// it is walking.
			foreach (DestinationInfo item in items)
				List.Add(item);
		}

		/// <summary> 
		/// Add an item to the collection.
		/// </summary>
		/// <param name="value">The item to add to the collection.</param>
		public virtual void Add(DestinationInfo value)
		{
			List.Add(value);
		}

		/// <summary> 
		/// Gets a value indicating whether the collection contains the specified item. 
		/// </summary>
		/// <param name="value">The value to locate in the collection.</param>
		/// <returns>true if the value is found in the collection; otherwise, false.</returns>
		public virtual bool Contains(DestinationInfo value)
		{
			// The match uses Equals, so it depends on how DestinationInfo compares.
			return List.Contains(value);
		}

		/// <summary> 
		/// Retrieve the zero-based index of the specified item.
		/// </summary>
		/// <param name="value">The item for which to obtain the index.</param>
		public virtual int IndexOf(DestinationInfo value)
		{
			// Returns -1 when the item is absent.
			return List.IndexOf(value);
		}

		/// <summary> 
		/// Insert an item into the collection at a specified location.
		/// </summary>
		/// <param name="index">The zero-based index at which value should be inserted.</param>
		/// <param name="value">The item to insert.</param>
		public virtual void Insert(int index, DestinationInfo value)
		{
			// Indexes from 0 to Count are valid; an index equal to Count appends.
			List.Insert(index, value);
		}

		/// <summary>
		/// Gets or sets the item at the specified index.
		/// </summary>
		public virtual DestinationInfo this[int index]
		{
			get 
			{
				// An index outside 0 to Count-1 throws ArgumentOutOfRangeException.
				return (DestinationInfo)List[index];
			}
			set
			{
				List[index] = value;
			}
		}

		/// <summary> 
		/// Remove the specified item from the collection.
		/// </summary>
		/// <param name="value">An item to remove from the collection.</param>
		public virtual void Remove(DestinationInfo value)
		{
			// Only the first equal item is removed; an absent item is ignored.
			List.Remove(value);
		}

		/// <summary>
		/// Obtains an enumerator for this collection
		/// </summary>
		new public virtual Enumerator GetEnumerator()
		{
			// The new modifier hides the base method, so foreach over a typed variable gets
			// DestinationInfo values, while access through IEnumerable uses the base enumerator.
			return new Enumerator(this);
		}

		#endregion 
	}
}
