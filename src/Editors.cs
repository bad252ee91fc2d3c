using System;
using System.ComponentModel.Design;

namespace OPCDA.NET.Controls
{
	/// <summary>
	/// Edits DAGroup.Items in a PropertyGrid.
	/// </summary>
	public class ItemCollectionEditor : CollectionEditor
	{
		public ItemCollectionEditor(Type type) : base(type) {}
	}

	/// <summary>
	/// Edits DAGroup.ItemDefinitionSets in a PropertyGrid.
	/// </summary>
	public class ItemSetCollectionEditor : CollectionEditor
	{
		public ItemSetCollectionEditor(Type type) : base(type) {}
	}
}
