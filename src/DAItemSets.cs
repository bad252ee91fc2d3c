using System.Collections;

namespace OPCDA.NET.Controls
{
	/// <summary>
	/// A set of item definitions for DAGroup.Read and Write. Create fills in their server and
	/// client handles.
	/// </summary>
	public class DAItemSet : CollectionBase
	{
		public DAItemValue this[int index] { get { return (DAItemValue)List[index]; } set { List[index] = value; } }
		public int Add(DAItemValue value) { return List.Add(value); }
	}

	/// <summary>
	/// The item sets of a DAGroup.
	/// </summary>
	public class DAItemSets : CollectionBase
	{
		public DAItemSet this[int index] { get { return (DAItemSet)List[index]; } set { List[index] = value; } }
		public int Add(DAItemSet set) { return List.Add(set); }
	}
}
