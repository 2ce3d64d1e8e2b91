/*
 * Reports the outcome of an export run. The constructor picks wording by whether
 * DataCenter.exportViewIds3D holds one view or several, and hides the folder link unless the
 * export was local. AddResult adds a result row for the current view. For multi-view runs,
 * SetHeader fills in the success and failure counts.
 */
using BelroVio.Common;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace BelroVio.View
{
    public partial class FinishedWindow : Window
    {

        public FinishedWindow(bool isLocalExport)
        {
            InitializeComponent();
            if (DataCenter.exportViewIds3D.Count > 1)
            {
                text1.Text = "多个导出";
            }
            else
            {
                text1.Text = "单个导出";
            }

            if (isLocalExport)
            {
                title.Text = "";
            }
            else
            {
                title.Text = "";
                hyperlink.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Reads indexes 0 through 8 of result, so the list needs at least nine entries; the row is
        /// labelled with DataCenter.cur3DViewName, so that must name the view this result belongs
        /// to.
        /// </summary>
        public void AddResult(List<int> result)
        {
            // For a single view the header shows result[4] directly, since SetHeader leaves the
            // header untouched in that case.
            if (DataCenter.exportViewIds3D.Count == 1)
            {
                headerText2.Text = result[4].ToString();
            }

            resultStackPanel.Children.Add(new ExportResult(DataCenter.cur3DViewName, true, result[1].ToString(), result[0].ToString(), result[4].ToString(), result[5], result[2], result[3], result[6].ToString(), result[7].ToString(), result[8].ToString(), NetMethods.modelKey));
        }

        public void SetHeader(int finished3DViewNum)
        {
            if (DataCenter.exportViewIds3D.Count == 1)
            {
                return;
            }
            headerText1.Text = "成功导出模型";
            headerText2.Text = finished3DViewNum.ToString();
            headerText3.Text = "个，导出失败";
            // Failures are the views not finished; e.g. 5 views with 3 finished show 3 and 2.
            headerText4.Text = (DataCenter.exportViewIds3D.Count - finished3DViewNum).ToString();
            headerText5.Text = "个";

            headerText4.Visibility = Visibility.Visible;
            headerText5.Visibility = Visibility.Visible;
        }


        /// <summary>
        /// 打开导出文件夹
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // Opens Explorer on the folder of ProgramConfig.JsonFileName with that file selected.
            Process.Start("explorer.exe", "/select," + ProgramConfig.JsonFileName);
        }

        /// <summary>
        /// 确定按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
