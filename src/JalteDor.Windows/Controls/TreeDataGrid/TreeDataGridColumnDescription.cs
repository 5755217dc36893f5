/*
 * Describes one column of a tree grid by extending DataGridTemplateColumn with its own dependency
 * properties for cell and header templates, a column id, a hierarchy flag, visibility, width and
 * header style, plus plain default-sort and display-binding properties. A change to IsVisible,
 * whether it comes from code, a binding or a style, goes through the static callback and raises
 * VisibilityChanged. An attached property lets any element hold a reference back to its column
 * description.
 */
namespace JalteDor.Windows.Controls.TreeDataGrid
{
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Data;

	public class TreeDataGridColumnDescription : DataGridTemplateColumn, IDefaultSortColumn
	{
		/// <summary>
		/// Registered with this type as owner, so this is a separate property from the inherited
		/// DataGridTemplateColumn one of the same name, and the wrapper below hides the base
		/// wrapper; the same holds for CellTemplateSelector and HeaderTemplate.
		/// </summary>
		public static readonly DependencyProperty CellTemplateProperty = DependencyProperty.Register("CellTemplate", typeof(DataTemplate), typeof(TreeDataGridColumnDescription), new UIPropertyMetadata(null));
		public static readonly DependencyProperty CellTemplateSelectorProperty = DependencyProperty.Register("CellTemplateSelector", typeof(DataTemplateSelector), typeof(TreeDataGridColumnDescription), new UIPropertyMetadata(null));
		public static readonly DependencyProperty ColumnIdProperty = DependencyProperty.Register("ColumnId", typeof(object), typeof(TreeDataGridColumnDescription), new UIPropertyMetadata(null));
		public static readonly DependencyProperty HeaderTemplateProperty = DependencyProperty.Register("HeaderTemplate", typeof(DataTemplate), typeof(TreeDataGridColumnDescription), new UIPropertyMetadata(null));
		public static readonly DependencyProperty HeaderContentProperty = DependencyProperty.Register("HeaderContent", typeof(object), typeof(TreeDataGridColumnDescription), new UIPropertyMetadata(null));
		public static readonly DependencyProperty IsHierarchyColumnProperty = DependencyProperty.Register("IsHierarchyColumn", typeof(bool), typeof(TreeDataGridColumnDescription), new UIPropertyMetadata(false));
		/// <summary>
		/// Defaults to true; WPF calls OnVisibilityChanged only when the effective value changes,
		/// so setting true while already true raises nothing.
		/// </summary>
		public static readonly DependencyProperty IsVisibleProperty = DependencyProperty.Register("IsVisible", typeof(bool), typeof(TreeDataGridColumnDescription), new FrameworkPropertyMetadata(true, OnVisibilityChanged));
		/// <summary>
		/// Shares FrameworkElement's Width registration, so the value is a double that defaults to
		/// NaN, not the DataGridLength that the base column uses.
		/// </summary>
		public static readonly DependencyProperty WidthProperty = FrameworkElement.WidthProperty.AddOwner(typeof(TreeDataGridColumnDescription));
		/// <summary>
		/// Registered under the name ColumnDefinition, so code reaches it through this field or the
		/// Get/Set accessors below.
		/// </summary>
		public static readonly DependencyProperty ColumnDescriptionProperty = DependencyProperty.RegisterAttached("ColumnDefinition", typeof(TreeDataGridColumnDescription), typeof(TreeDataGridColumnDescription), new UIPropertyMetadata(null));
		public static readonly DependencyProperty HeaderContainerStyleProperty = DependencyProperty.Register("HeaderContainerStyle", typeof(Style), typeof(TreeDataGridColumnDescription), new UIPropertyMetadata(null));

		/// <summary>
		/// A plain CLR property, not a dependency property, so it cannot be a binding target and
		/// raises no change notification.
		/// </summary>
		public bool IsDefaultSortColumn { get; set; }

		public DataTemplate CellTemplate
		{
			get { return (DataTemplate)GetValue(CellTemplateProperty); }
			set { SetValue(CellTemplateProperty, value); }
		}

		public DataTemplateSelector CellTemplateSelector
		{
			get { return (DataTemplateSelector)GetValue(CellTemplateSelectorProperty); }
			set { SetValue(CellTemplateSelectorProperty, value); }
		}

		public object ColumnId
		{
			get { return GetValue(ColumnIdProperty); }
			set { SetValue(ColumnIdProperty, value); }
		}

		public DataTemplate HeaderTemplate
		{
			get { return (DataTemplate)GetValue(HeaderTemplateProperty); }
			set { SetValue(HeaderTemplateProperty, value); }
		}

		public object HeaderContent
		{
			get { return GetValue(HeaderContentProperty); }
			set { SetValue(HeaderContentProperty, value); }
		}

		public bool IsHierarchyColumn
		{
			get { return (bool)GetValue(IsHierarchyColumnProperty); }
			set { SetValue(IsHierarchyColumnProperty, value); }
		}

		/// <summary>
		/// Also a plain property; it holds a binding object for later use but cannot itself be
		/// bound or styled.
		/// </summary>
		public BindingBase DisplayMemberBinding { get; set; }

		public bool IsVisible
		{
			get { return (bool)GetValue(IsVisibleProperty); }
			set { SetValue(IsVisibleProperty, value); }
		}

		private static void OnVisibilityChanged(DependencyObject owner, DependencyPropertyChangedEventArgs args)
		{
			var columnDescription = (TreeDataGridColumnDescription)owner;
			// Handlers receive null as the event arguments, so they must not read e; with no
			// subscribers the null-conditional call skips the invoke.
			columnDescription.VisibilityChanged?.Invoke(columnDescription, null);
		}

		public double Width
		{
			get
			{
				return (double)GetValue(WidthProperty);
			}
			set
			{
				SetValue(WidthProperty, value);
			}
		}

		public event System.EventHandler VisibilityChanged;

		/// <summary>
		/// Returns null on any element where SetColumnDescription was never called; a null obj
		/// throws on the GetValue call.
		/// </summary>
		public static TreeDataGridColumnDescription GetColumnDescription(DependencyObject obj)
		{
			return (TreeDataGridColumnDescription)obj.GetValue(ColumnDescriptionProperty);
		}

		public static void SetColumnDescription(DependencyObject obj, TreeDataGridColumnDescription value)
		{
			obj.SetValue(ColumnDescriptionProperty, value);
		}

		public Style HeaderContainerStyle
		{
			get { return (Style)GetValue(HeaderContainerStyleProperty); }
			set { SetValue(HeaderContainerStyleProperty, value); }
		}
	}
}
