/*
 * Code-behind for a WPF window that shows component properties in a grid bound to a view model,
 * and passes grid and menu events on to that view model. The grid last seen in a selection change
 * is remembered, so Ctrl+V paste and "delete values" act on its selected cells. Closing only hides
 * the window and resets the reading options, so the same instance and view model are shown again
 * later, and each time the window becomes visible the view model's SetUI runs. Holding the left
 * button on the grid starts an edge auto-scroll loop whose delay shrinks while the press lasts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Xarial.XCad;

namespace PropertyManagerAddIn
{
    [ComVisible(true)]
    public partial class PropertiesTableWindow : Window
    {
        private readonly IXApplication m_App;
        private readonly PropertiesTableVM m_propertiesTableVM;
        private readonly PropertiesReaderService m_PrpsReader;
        /// <summary>
        /// Set only by DataGrid_SelectionChanged, so paste and DeleteValues_Click do nothing until
        /// a cell selection has changed at least once.
        /// </summary>
        private DataGrid m_grid;
        /// <summary>
        /// True from a left press until mouse up, and the auto-scroll loop checks it on every pass.
        /// </summary>
        private bool selecting;
        /// <summary>Counts presses, so a scroll loop ends once a newer press has started its own.</summary>
        private int m_SelectPress;

        /// <summary>
        /// Auto-scroll timing: the delay starts at initialDelay ms and falls toward minDelay ms, at
        /// a rate set by totalTime.
        /// </summary>
        private readonly double totalTime = 2000d;
        private readonly int initialDelay = 35;
        private readonly int minDelay = 5;

        public PropertiesTableWindow(IXApplication app)
        {
            InitializeComponent();
            m_App = app;
            m_PrpsReader = new PropertiesReaderService(m_App);
            m_propertiesTableVM = new PropertiesTableVM(m_PrpsReader, m_App);
            this.DataContext = m_propertiesTableVM;
        }

        /// <summary>
        /// Cancelling the close keeps this window and its view model alive to be shown again, and
        /// the six reading options are cleared so the next show starts with all of them off.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            this.Visibility = Visibility.Hidden;
            m_propertiesTableVM.ReceivedOptionsForReading.IncludeAllConfigs = false;
            m_propertiesTableVM.ReceivedOptionsForReading.IncludeOnlyMain = false;
            m_propertiesTableVM.ReceivedOptionsForReading.IncludeCutList = false;
            m_propertiesTableVM.ReceivedOptionsForReading.GetExpressionValues = false;
            m_propertiesTableVM.ReceivedOptionsForReading.IncludeAssemblies = false;
            m_propertiesTableVM.ReceivedOptionsForReading.IncludeToolBox = false;
            e.Cancel = true;
        }

        private void DeleteProperty_Click(object sender, RoutedEventArgs e)
        {
            // The grid is the element the context menu was opened on, found through the menu
            // item's parent menu.
            var dataGrid = ((sender as MenuItem)?.Parent as ContextMenu)?.PlacementTarget as DataGrid;
            string result = string.Empty;
            if (dataGrid == null)
            {
                return;
            }

            // Each selected cell deletes the property named by its column header from that cell's
            // row, and the loop stops at the first ToolBox or FilePathAndConfiguration result.
            // Otherwise only the last call's result reaches the checks below.
            if (dataGrid.SelectedCells.Count > 0)
            {
                foreach (DataGridCellInfo cellInfo in dataGrid.SelectedCells)
                {
                    if (cellInfo.Item is DataRowView rowView)
                    {
                        DataRow row = rowView.Row;
                        string propertyName = cellInfo.Column.Header.ToString();
                        result = m_propertiesTableVM.OnDeleteProperty(row, propertyName);
                        if (result == "ToolBox" || result == "FilePathAndConfiguration")
                        {
                            break;
                        }
                    }
                }
            }

            if (result == "ToolBox")
            {
                MessageBox.Show("Can't delete property for ToolBox component");
            }
            if (result == "FilePathAndConfiguration")
            {
                MessageBox.Show("Can't find component file path or configuration. Please clear the filter");
            }
        }

        private void FilterArrowButton_Click(object sender, RoutedEventArgs e)
        {
            m_propertiesTableVM.OnFilterTable(sender, null);
        }

        private void FilterColumns_Click(object sender, RoutedEventArgs e)
        {
            m_propertiesTableVM.OnFilterColumns(sender, null);
        }

        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // The Thumb sits in a column header template, so its templated parent is the header.
            // The new width is in pixels, for example an actual width of 120 dragged by 15 gives
            // 135.
            var header = (DataGridColumnHeader)((Thumb)sender).TemplatedParent;
            header.Column.Width = new DataGridLength(header.Column.ActualWidth + e.HorizontalChange, DataGridLengthUnitType.Pixel);
        }

        private void DataGrid_SelectionChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            var dataGrid = m_grid = sender as DataGrid;
            if (dataGrid == null)
            {
                return;
            }
            m_propertiesTableVM.CalculateValuesOfSelectedCells(dataGrid);
        }

        private void DataGrid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            selecting = false;
        }

        private async void DataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            selecting = true;
            // Each press takes a new number, so an older loop still waiting ends once it sees that
            // a later press has begun.
            int press = ++m_SelectPress;
            int currentDelay = initialDelay;
            // (35 - 5) / 2000 = 0.015, the fraction by which the delay shrinks on each pass.
            double delayChangeRate = (initialDelay - minDelay) / totalTime;
            // A release within this half second sets selecting to false, so a plain click never
            // scrolls.
            await Task.Delay(500);

            while (selecting && press == m_SelectPress)
            {
                selecting = true;
                Point position = e.GetPosition(scrollViewer);
                double edgeMargin = 10d;

                // Only one direction scrolls per pass, with left and right checked before top and
                // bottom, within a 10 px band at each edge.
                if (position.X < edgeMargin)
                {
                    scrollViewer.LineLeft();
                }
                else if (position.X > scrollViewer.ActualWidth - edgeMargin)
                {
                    scrollViewer.LineRight();
                }
                else if (position.Y < edgeMargin)
                {
                    scrollViewer.LineUp();
                }
                else if (position.Y > scrollViewer.ActualHeight - edgeMargin)
                {
                    scrollViewer.LineDown();
                }

                // Traced: 35 - 0.525 = 34.475, truncated to 34, then 33 and so on, dropping about
                // one per pass until Math.Max holds it at 5.
                currentDelay = (int)Math.Max(currentDelay - delayChangeRate * currentDelay, minDelay);
                await Task.Delay(currentDelay);
            }
        }

        private void DataGrid_ColumnReordered(object sender, DataGridColumnEventArgs e)
        {
            var dataGrid = sender as DataGrid;
            if (dataGrid == null)
            {
                return;
            }
            m_propertiesTableVM.ReorderColumns(dataGrid);
        }

        private void PropertyManagerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            m_propertiesTableVM.SetUI();
        }

        private void PropertyManagerWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                m_propertiesTableVM.SetUI();
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Modifiers must be exactly Control, so Ctrl+Shift+V does not paste.
            if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && Clipboard.ContainsText() && m_grid != null)
            {
                IList<DataGridCellInfo> selectedCells = m_grid.SelectedCells;
                m_propertiesTableVM.OnPaste(selectedCells);
            }
        }

        private void DeleteValues_Click(object sender, RoutedEventArgs e)
        {
            if (m_grid != null && m_grid.SelectedCells.Count > 0)
            {
                IList<DataGridCellInfo> selectedCells = m_grid.SelectedCells;
                m_propertiesTableVM.DeleteValues(selectedCells);
            }
        }
    }
}
