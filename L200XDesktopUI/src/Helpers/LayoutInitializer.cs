using System.Windows.Controls;
using Xceed.Wpf.AvalonDock.Layout;

namespace L200XDesktopUI.Helpers
{
	/// <summary>
	/// The layout initalizer to use for AvalonDock.
	/// </summary>
	public class LayoutInitializer : ILayoutUpdateStrategy
	{
		/// <summary>
		/// Before inserting an anchorable, format it to work properly with the 
		/// layout.
		/// </summary>
		/// <param name="layout">The layout to format</param>
		/// <param name="anchorableToShow">The anchorable item to show</param>
		/// <param name="destinationContainer">The container holding the anchorable 
		/// to show.</param>
		/// <returns>Returns <c>false</c> to indicate that the initial content 
		/// should be  shown</returns>
		public bool BeforeInsertAnchorable(LayoutRoot layout, LayoutAnchorable anchorableToShow, 
			ILayoutContainer destinationContainer) => false;

		/// <summary>
		/// After inserting an anchorable, run any required code.  Currently 
		/// this does nothing.
		/// </summary>
		/// <param name="layout">The layout to format</param>
		/// <param name="anchorableShown">The anchorable that was shown</param>
		public void AfterInsertAnchorable(LayoutRoot layout, LayoutAnchorable anchorableShown)
		{

		}

		/// <summary>
		/// Before inserting a document, format it to work properly with the 
		/// layout.
		/// </summary>
		/// <param name="layout">The layout to format</param>
		/// <param name="anchorableToShow">The document item to show</param>
		/// <param name="destinationContainer">The container holding the document 
		/// to show.</param>
		/// <returns>Returns <c>false</c> to indicate that the initial content 
		/// should be  shown</returns>
		public bool BeforeInsertDocument(LayoutRoot layout, LayoutDocument anchorableToShow, 
			ILayoutContainer destinationContainer)
		{
			// Create a new panel group
			var panelGroup = new LayoutDocumentPaneGroup()
			{
				Orientation = Orientation.Vertical
			};

			// Create a new layout group and add the anchorable
			var pane = new LayoutDocumentPane(anchorableToShow);

			// Get the parent panel group
			var parentGroup = destinationContainer.Parent as LayoutDocumentPaneGroup;
			
			// Add children if the pane includes a parent element
			if (parentGroup != null)
            {
				// Add the pane to the panel group
				panelGroup.Children.Add(pane);

				// Add the panel grup to the layout group
				parentGroup.Children.Add(panelGroup);

				// Handled to prevent the default documents layout from being used
				return true; 
            }

			// Unhandled, allow default documents layout
			return false;
		}

		/// <summary>
		/// After inserting an document, run any required code.  Currently 
		/// this does nothing.
		/// </summary>
		/// <param name="layout">The layout to format</param>
		/// <param name="anchorableShown">The document that was shown</param>
		public void AfterInsertDocument(LayoutRoot layout, LayoutDocument anchorableShown)
		{
			// Do nothing
		}
	}
}
