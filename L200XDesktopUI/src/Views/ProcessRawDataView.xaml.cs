/*
 * Keeps the accordion of raw-data rows in step with the view model's AccordionData. When the
 * DataContext becomes a ProcessRawDataViewModel, the view subscribes to that collection and builds
 * the rows. It rebuilds them on each later change, except that a replaced series is written into
 * its existing row.
 */
using L200XDesktopUI.Helpers;
using L200XDesktopUI.ViewModels;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace L200XDesktopUI.Views
{
    public partial class ProcessRawDataView : UserControl
    {
        public ProcessRawDataView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is ProcessRawDataViewModel viewModel)
            {
                viewModel.DisplayedData.AccordionData.CollectionChanged += (s, args) => OnAccordionDataChanged(viewModel, args);
                // A null args marks the first build, which always takes the full rebuild path.
                OnAccordionDataChanged(viewModel, null);
            }
        }

        /// <summary>
        /// One accordion row per header, holding the series at the same index; a replaced series
        /// (another background chosen) goes into its existing row.
        /// </summary>
        private void OnAccordionDataChanged(ProcessRawDataViewModel viewModel, NotifyCollectionChangedEventArgs args)
        {
            // A Replace inside the current row count updates only ParameterData and keeps the row
            // and its bindings. With three rows, replacing index 2 touches only the third row. Any
            // other change, or an index past the rows, rebuilds them all.
            if (args != null && args.Action == NotifyCollectionChangedAction.Replace && args.NewStartingIndex < ParameterAccordion.Items.Count)
            {
                ((RawDataAccordionItem)ParameterAccordion.Items[args.NewStartingIndex]).ParameterData = (double[])args.NewItems[0];
                return;
            }

            ParameterAccordion.Items.Clear();
            var data = viewModel.DisplayedData;
            // Rows stop at the shorter of the data and header lists, so a series with no header
            // gets no row.
            for (int i = 0; i < data.AccordionData.Count && i < data.AccordionHeaders.Count; i++)
            {
                var item = new RawDataAccordionItem(data.AccordionHeaders[i], data.AccordionData[i]);
                item.SetBinding(RawDataAccordionItem.LowerIndexProperty, "DisplayedData.SelectedMin");
                item.SetBinding(RawDataAccordionItem.UpperIndexProperty, "DisplayedData.SelectedMax");
                item.SetBinding(RawDataAccordionItem.ShowFullDataSetProperty, "DisplayedData.DisplayFullDataSet");
                ParameterAccordion.Items.Add(item);
            }
        }
    }
}
