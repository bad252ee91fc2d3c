/*
 * Holds the design-time settings of a group's OPC items: item ID, alias, active state, requested
 * type, handler method name and an optional control binding. The items are kept in a collection
 * that can look them up by name. The attributes let a PropertyGrid edit these settings and the
 * designer serialize them. VisualControl has no setter and is marked as Content, so the designer
 * sets the properties of the existing instance instead of replacing it.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;

namespace OPCDA.NET.Controls
{
	/// <summary>
	/// Binds an item's data changes to a property of a control.
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class DAVisualControl
	{
		Control _instance = null;
		string _propertyName = "";
		bool _assignToTagProperty = false;

		[DefaultValue(null), Description("The control that receives the item's data changes.")]
		public Control Instance { get { return _instance; } set { _instance = value; } }
		[DefaultValue(""), Description("Name of the control's property that receives the value.")]
		public string PropertyName { get { return _propertyName; } set { _propertyName = value; } }
		[DefaultValue(false), Description("Assigns the item's DAItemValue to the control's Tag property.")]
		public bool AssignToTagProperty { get { return _assignToTagProperty; } set { _assignToTagProperty = value; } }
	}

	/// <summary>
	/// An OPC item of a DAGroup and where its data changes go.
	/// </summary>
	public class DAOpcItem
	{
		/// <summary>
		/// Starts as "" rather than null, so GetByID(null) matches no item whose name was never
		/// set.
		/// </summary>
		string _itemName = "";
		string _alias = "";
		bool _active = true;
		Type _reqType = null;
		string _handlerName = "";
		/// <summary>
		/// Created here because the property has no setter; VisualControl therefore never returns
		/// null.
		/// </summary>
		DAVisualControl _visualControl = new DAVisualControl();
		internal MethodInfo userHandlerMethod = null;
		internal int _error = 0;

		[DefaultValue(""), Description("Item ID in the server.")]
		public string ItemName { get { return _itemName; } set { _itemName = value; } }
		[DefaultValue(""), Description("Optional name handed on with the item's values.")]
		public string Alias { get { return _alias; } set { _alias = value; } }
		[DefaultValue(true), Description("Determines the initial active state of the item.")]
		public bool Active { get { return _active; } set { _active = value; } }
		[DefaultValue(null), Description("Data type the server converts the values to; none for the item's own type.")]
		public Type ReqType { get { return _reqType; } set { _reqType = value; } }
		[DefaultValue(""), Description("Name of an owner form method taking a DAItemValue, called at data changes.")]
		public string HandlerName { get { return _handlerName; } set { _handlerName = value; } }
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content), Description("Control property bound to the item's value.")]
		public DAVisualControl VisualControl { get { return _visualControl; } }
	}

	/// <summary>
	/// The items of a DAGroup. The index of an item is its client handle.
	/// </summary>
	public class DAOpcItems : CollectionBase
	{
		public DAOpcItem this[int index] { get { return (DAOpcItem)List[index]; } set { List[index] = value; } }
		/// <summary>
		/// The returned index is the position the item takes in the list, e.g. 0 for the first item
		/// added.
		/// </summary>
		public int Add(DAOpcItem item) { return List.Add(item); }
		/// <summary>Gets the first item of the given item name, or null.</summary>
		public DAOpcItem GetByID(string itemName)
		{
			// The search is linear and uses ordinal, case-sensitive string equality, so
			// "cell1.robot.speed" does not find "Cell1.Robot.Speed".
			foreach (DAOpcItem item in List)
			{
				// With duplicate names, the item with the lower index wins.
				if (item.ItemName == itemName)
					return item;
			}
			// A missing name gives null rather than an exception, so callers must check the
			// result.
			return null;
		}
	}
}
