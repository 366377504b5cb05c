/*
 * Holds object versions with properties in an in-memory list behind the M-Files collection
 * interface. Indexing, adding, removing and enumeration all act on that list.
 */
using System.Collections.Generic;
using SolviVio.MetadataCache;
using MFilesAPI;

public abstract class VAFObjectVersionAndPropertiesOfMultipleObjects : ObjectVersionAndPropertiesOfMultipleObjects
{
	private List<ObjectVersionAndProperties> list = new List<ObjectVersionAndProperties>();

	public int Count => this.list.Count;

	public ObjectVersionAndProperties this[int index]
	{
		get { return this.list[index]; }
		set { this.list[index] = value; }
	}

	public void Add(int index, ObjectVersionAndProperties item)
	{
		// -1 appends. Any other index inserts before that position and shifts later items; indexes
		// outside 0..Count make List throw.
		if (index == -1)
			this.list.Add(item);
		else
			this.list.Insert(index, item);
	}

	public void Remove(int index)
	{
		this.list.RemoveAt(index);
	}

	public ObjectVersionAndPropertiesOfMultipleObjects Clone()
	{
		VAFObjectVersionAndPropertiesOfMultipleObjects cloned = ComInterfaceAutoImpl.GetInstanceOfCompletedType<VAFObjectVersionAndPropertiesOfMultipleObjects>();
		// The copy is shallow: it holds the same item references, appended in their current order.
		foreach (ObjectVersionAndProperties ovp in this.list)
			cloned.Add(-1, ovp);

		return cloned;
	}

	public System.Collections.IEnumerator GetEnumerator()
	{
		return this.list.GetEnumerator();
	}
}
