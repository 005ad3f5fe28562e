using Dragablz;
using L200XDesktopUI.ViewModels;
using L200XDesktopUI.Views;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace L200XDesktopUI.Helpers
{
    /// <summary>
	/// Creates a new tab host when a tab is dragged outside an existing tab control.
	/// </summary>
	/// <remarks>
	/// This class provides the tab window appearing when a tab is dragged onto 
	/// native space.  To do so, you need to set the <c>InterTabController.InterTabClient</c> 
	/// class to an instance of this class.
	/// </remarks>
	public class InterTabClient : IInterTabClient
    {
		/// <summary>
		/// Gets the new tab host when a tab is dragged out of its current host.  
		/// When a user dragged the tab over an empty space, place the tab into 
		/// a new tab host.
		/// </summary>
		/// <param name="interTabClient">The inter-tab client</param>
		/// <param name="partition">The partition</param>
		/// <param name="source">The tab control the tab was dragged from</param>
		/// <returns>Returns the new tab host</returns>
		public INewTabHost<Window> GetNewHost(IInterTabClient interTabClient, object partition, 
			TabablzControl source)
        {
			// Create a new tabbed control container, with its own tabs and close button as the
			// shell's tab windows have, and add the tab
			TearableTabsView view = new TearableTabsView() { DataContext = new TearableTabsViewModel() { ShowCloseButton = true } };

			// Create a new tab window with a default title
			Window window = new Window()
			{
				Content = view,
				Title = source.ItemsSource
					.Cast<TabItem>()
					.ElementAt(source.SelectedIndex).Header.ToString()
			};

			// Return a new tab host tab control
			return new NewTabHost<Window>(window, view.TabablzControl);
		}

		/// <summary>
		/// Handles a tab control that has been emptied by closing it.
		/// </summary>
		/// <param name="tabControl">The tab control to test</param>
		/// <param name="window">The tab control's window</param>
		/// <returns>Returns <c>TabEmptiedResponse.CloseWindowOrLayoutBranch</c> 
		/// to close the emptied window.
		/// </returns>
		public TabEmptiedResponse TabEmptiedHandler(TabablzControl tabControl, Window window)
        {
			// Close the window once the tabbed control is empty
			return TabEmptiedResponse.CloseWindowOrLayoutBranch;
        }
    }
}
