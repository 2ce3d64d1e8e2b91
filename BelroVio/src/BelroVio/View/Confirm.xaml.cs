/*
 * Shows a confirmation dialog before export. The constructor copies the settings marked for export
 * from the given Main window's view model, appends detail level and display style as two extra
 * rows, and fills the grid and name fields. The caller reads state after the dialog closes. Only
 * the export button sets it to Export, so any other way of closing leaves Cancel.
 */
using BelroVio.Common;
using BelroVio.Model;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace BelroVio.View
{
    public partial class Confirm : Window
    {
        public enum State
        {
            Cancel,
            Export
        }
        /// <summary>
        /// Starts as Cancel, the enum's first value, so closing through Button_Click reports
        /// Cancel.
        /// </summary>
        public State state;
        ObservableCollection<ExportSetting> ExportSettings = new ObservableCollection<ExportSetting>();
        public Confirm(Main main)
        {
            InitializeComponent();
            foreach (ExportSetting setting in main.mainViewModel.ExportSettings)
            {
                if (setting.IsExport == true)
                {
                    ExportSettings.Add(setting);
                }
            }
            ExportSettings.Add(new ExportSetting(true, true, "详细程度", main.DetailLevelStr));
            ExportSettings.Add(new ExportSetting(true, true, "视觉样式", main.DisplayStyleStr));
            datagrid1.ItemsSource = ExportSettings;
            // Sizes the grid to fit every row; for example, four rows at a RowHeight of 25 give
            // 102.
            datagrid1.Height = datagrid1.RowHeight * ExportSettings.Count + 2;
            docName.Text = "模型名称：" + main.modelName.Text;
            // Also stores the model name globally for later use as the user file name.
            ProgramConfig.UserFileName = main.modelName.Text;
            List3DViews.Text = main.List3DViews.Text;
            ToolTips3DViews.Text = main.List3DViews.Text;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            state = State.Export;
            // The monitor flag is only switched on here; an unchecked box leaves
            // DataCenter.isMonitorOpen as it was.
            if (isMontorOpen.IsChecked == true)
            {
                DataCenter.isMonitorOpen = true;
            }
            Close();
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
