/*
 * Picks the HeaviestStackTrace template for an ExtendedItem that has a call tree node, and the
 * plain StackTrace template otherwise.
 */
namespace JalteDor.Windows.Controls.Extended
{
	#region Using Directives

	using System.Windows;
	using System.Windows.Controls;

	using JalteDor.Windows.ViewModels.Extended;

	#endregion

	public class StackTraceTemplateSelector : DataTemplateSelector
	{
		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			var extendedItem = item as ExtendedItem;

			// A null item, an item of another type or a null CallTreeNode all lead to StackTrace.
			return extendedItem?.CallTreeNode == null ? this.StackTrace : this.HeaviestStackTrace;
		}

		public DataTemplate HeaviestStackTrace { get; set; }

		public DataTemplate StackTrace { get; set; }
	}
}
