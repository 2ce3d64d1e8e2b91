/*
 * Collects the options for exporting the open Revit model: the model name, a save path in local
 * mode, the checked plan/elevation and 3D views, level settings and the per-item export flags in
 * the view model. The constructor seeds the view-id lists from two view-tree dialogs, and the
 * click handlers reopen those dialogs and rebuild the lists from their check states. Closing is
 * cancelled and the window is only hidden, so the caller can still read `state`, the id lists and
 * the summary strings afterwards. The export button validates the input, asks for confirmation,
 * writes the target file name into ProgramConfig and sets `state` to Export; the log toggle
 * fetches finished-model records once from the server.
 */
using BelroVio.Common;
using BelroVio.Model;
using BelroVio.ViewModel;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Utils;

namespace BelroVio.View
{

    /// <summary>
    /// Main.xaml 的交互逻辑
    /// </summary>
    public partial class Main : System.Windows.Window
    {
        /// <summary>
        /// 3D view-tree dialog, created once from the active view's id and reused, so its check
        /// states carry over between openings.
        /// </summary>
        private ExportSettingTree3D ExportSetting3D;
        /// <summary>
        /// Summary of the checked 3D views: empty before any view is counted, one label when all
        /// agree, and "多种" once two differ. DisplayStyleStr follows the same rule.
        /// </summary>
        public string DetailLevelStr;
        public string DisplayStyleStr;
        /// <summary>
        /// Set to true once a path has been picked through browse_Click.
        /// </summary>
        public bool hasChangePath;
        /// <summary>
        /// Becomes true only after a successful log fetch, so later toggles reuse the loaded list;
        /// after a failure it stays false and the next toggle fetches again.
        /// </summary>
        private bool hasGetLog;

        /// <summary>
        /// These flags read ExportSettings by fixed position, so the order of entries in the view
        /// model must match indexes 2 through 8.
        /// </summary>
        public bool IsExportModelTextrue { get { return mainViewModel.ExportSettings[2].IsExport; } }
        public bool IsExportSystemTree { get { return mainViewModel.ExportSettings[3].IsExport; } }
        public bool IsExportSpaceTree { get { return mainViewModel.ExportSettings[4].IsExport; } }
        public bool IsExportProTree { get { return mainViewModel.ExportSettings[5].IsExport; } }
        public bool IsExportCAD { get { return mainViewModel.ExportSettings[6].IsExport; } }
        public bool IsExportGrid { get { return mainViewModel.ExportSettings[7].IsExport; } }
        public bool IsExportDWG { get { return mainViewModel.ExportSettings[8].IsExport; } }

        public MainViewModel mainViewModel = new MainViewModel();
        public List<int> elementIds = new List<int>();          //平面图、立面图Id集合
        public List<int> elementIds3D = new List<int>();        //三维视图Id集合
        /// <summary>
        /// Plane-view and level dialogs are kept as fields and reopened, so their selections
        /// persist between clicks.
        /// </summary>
        private ExportSettingTree planeExportSetting = new ExportSettingTree();
        private LevelSetting levelSetting = new LevelSetting();
        /// <summary>
        /// Starts as Exit, so hiding the window without exporting or logging out reports Exit to
        /// the caller.
        /// </summary>
        public State state = State.Exit;
        /// <summary>
        /// Window height in local-export mode; the bottom border is set 80 smaller.
        /// </summary>
        private int localExportModeHeight = 710;
        public enum State
        {
            Logout = 0,
            Exit = 1,
            Export = 2
        }

        public Main(string modelname, string detailLevelStr, string displayStyleStr, string defaultPath = "")
        {
            InitializeComponent();
            // Reads DataCenter.m_document, so a document must be set before this window is built.
            ExportSetting3D = new ExportSettingTree3D(DataCenter.m_document.ActiveView.Id.IntegerValue);
            this.DataContext = mainViewModel;
            modelName.Text = modelname;
            // Fills the id lists from the dialogs' initial check states without showing the
            // dialogs.
            foreach (var item in planeExportSetting.ItemsSourceData)
            {
                AddElementId(item);
            }
            foreach (var item in ExportSetting3D.ItemsSourceData)
            {
                AddElementId3D(item);
            }
            // Assigned after the 3D loop, so these caller-supplied values replace whatever the
            // loop computed.
            DetailLevelStr = detailLevelStr;
            DisplayStyleStr = displayStyleStr;
            //判断导出方式
            if (DataCenter.m_bIsLocalExprot)
            {
                // Local mode hides the user area and switch button, shows the path controls,
                // shrinks the window and pre-fills the path.
                userPart.Visibility = Visibility.Hidden;
                switchButton.Visibility = Visibility.Hidden;
                localExport.Visibility = Visibility.Visible;
                this.Height = localExportModeHeight;
                botPartBorder.Height = localExportModeHeight - 80;
                exportHintAll.Margin = new Thickness(20, 442, 0, 0);
                pathBox.Text = defaultPath;
                title.Text = "导出方式:本地导出";
            }

            else
            {
                // Project mode shows the logged-in user's name instead of a path.
                userName.Text = UserInfoMethod.userName;
                title.Text = "导出方式:项目导出";
            }
        }
        //查看导出记录、隐藏导出记录
        private void SwitchShowContent(object sender, RoutedEventArgs e)
        {
            // datagrid1 being visible means the settings view is showing, so this branch switches
            // to the log view.
            if (datagrid1.Visibility == Visibility.Visible)
            {
                if (!hasGetLog)
                {
                    mainViewModel.ExportLogs.Clear();
                    string respStr = ""; 
                    // respStr receives the response text, which is shown in the warning if the
                    // call fails.
                    var re = NetMethods.GetFinishedModelLog(ref respStr);
                    if (re != null && re.code == "SUCCESS")
                    {
                         hasGetLog = true;
                        foreach (var m in re.data)
                        {
                            // Status "0" is listed as parsing with no size, "3" as parsed with its
                            // size in MB; any other status adds no entry.
                            if (m.status == "0")
                                mainViewModel.ExportLogs.Add(new ExportLog(m.modelName, "", m.modelKey, m.timestamp, "解析中", "#FF52C41A"));
                            if (m.status == "3")
                                mainViewModel.ExportLogs.Add(new ExportLog(m.modelName, m.modelSize + "MB", m.modelKey, m.timestamp, "解析成功", "#FF1677FF"));
                            // After each record the collection is replaced by a new one sorted
                            // newest first by ModelDate.
                            var list = mainViewModel.ExportLogs.OrderByDescending(l => l.ModelDate).ToList();
                            mainViewModel.ExportLogs = new System.Collections.ObjectModel.ObservableCollection<ExportLog>(list);

                        }
                        // Pages the logs into datagrid2 as a DataTable, 10 rows per page.
                        page.ShowPages(datagrid2, mainViewModel.ExportLogs.ToDataTable(), 10);
                      
                    }
                    else
                    {
                        // Modal windows are added to DataCenter.openingWindows while shown and
                        // removed after ShowDialog returns; the same pattern is used for every
                        // dialog here.
                        var warningWindow = new Warning(3, $"获取已上传文件日志失败\n{respStr}");
                        DataCenter.openingWindows.Add(warningWindow);
                        warningWindow.ShowDialog();
                        DataCenter.openingWindows.Remove(warningWindow);
                    }
                }
                //展示导出记录
                SwitchButtonText.Text = "隐藏导出记录";
                // Reached after a failed fetch as well, so the log view opens even when no records
                // were loaded.
                datagrid1.Visibility = Visibility.Collapsed;
                datagrid2.Visibility = Visibility.Visible;
                view3DSelection.Visibility = Visibility.Collapsed;
                page.Visibility = Visibility.Visible;
                treeSetting.Visibility = Visibility.Collapsed;
                levelSettingButton.Visibility = Visibility.Collapsed;
                exportHint.Visibility = Visibility.Collapsed;
                exportHintImg.Visibility = Visibility.Collapsed;
                tableName.Text = "导出记录";
            }
            else
            {
                //展示导出设置
                SwitchButtonText.Text = "显示导出记录";
                datagrid1.Visibility = Visibility.Visible;
                datagrid2.Visibility = Visibility.Collapsed;
                page.Visibility = Visibility.Collapsed;
                // Back on the settings view, the tree button follows entry 8 and the level button
                // entry 4; Hidden keeps their layout space.
                if (mainViewModel.ExportSettings[8].IsExport)
                    treeSetting.Visibility = Visibility.Visible;
                else
                    treeSetting.Visibility = Visibility.Hidden;
                if (mainViewModel.ExportSettings[4].IsExport)
                    levelSettingButton.Visibility = Visibility.Visible;
                else
                    levelSettingButton.Visibility = Visibility.Hidden;
                tableName.Text = "导出参数配置";
                exportHint.Visibility = Visibility.Visible;
                exportHintImg.Visibility = Visibility.Visible;
                view3DSelection.Visibility = Visibility.Visible;
            }
        }

        #region 模态窗口取消关闭按钮

        /// <summary>
        /// 关闭按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Goes through Window_Closing, which hides the window, and leaves `state` unchanged.
            this.Close();
        }

        #endregion 模态窗口取消关闭按钮
        //导出按钮
        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            //判断输入
            if (DataCenter.m_bIsLocalExprot && pathBox.Text == "")
            {
                // Only local export needs a path; each check marks the field, shows its warning
                // and returns at the first failure.
                warningText2.Visibility = Visibility.Visible;
                BrushConverter converter = new BrushConverter();
                pathBox.BorderBrush = (Brush)converter.ConvertFrom("#FFF65555");
                return;
            }
            // Trim is used only for the emptiness test; the untrimmed text becomes the file name.
            if (modelName.Text.Trim() == "")
            {
                warningText1.Text = "模型名称不能为空！";
                warningText1.Visibility = Visibility.Visible;
                BrushConverter converter = new BrushConverter();
                modelName.BorderBrush = (Brush)converter.ConvertFrom("#FFF65555");
                return;
            }
            // Rejects the characters Windows forbids in file names, e.g. "A:B" fails on the colon.
            if (modelName.Text.Contains("/")
                || modelName.Text.Contains("\\")
                || modelName.Text.Contains("?")
                || modelName.Text.Contains("*")
                || modelName.Text.Contains(":")
                || modelName.Text.Contains("|")
                || modelName.Text.Contains("\"")
                || modelName.Text.Contains("<")
                || modelName.Text.Contains(">"))
            {
                warningText1.Text = "文件名不能包含任何下列字符 /\\?*:|\" <> ";
                warningText1.Visibility = Visibility.Visible;
                BrushConverter converter = new BrushConverter();
                modelName.BorderBrush = (Brush)converter.ConvertFrom("#FFF65555");
                return;
            }
            //导出确定界面
            Confirm confirmWindow = new Confirm(this);
            // Confirm receives this window and runs as an owned modal dialog; any state other than
            // Export leaves this window open.
            confirmWindow.Owner = this;
            DataCenter.openingWindows.Add(confirmWindow);
            confirmWindow.ShowDialog();
            DataCenter.openingWindows.Remove(confirmWindow);
            if (confirmWindow.state == Confirm.State.Export)
            {
                if (DataCenter.m_bIsLocalExprot)
                {
                    // Local mode targets a zip in the chosen folder, e.g. path "D:\out" and name
                    // "Tower" give "D:\out\Tower.zip". Project mode joins pathBox and the name
                    // with no extension, so an empty pathBox gives just "Tower".
                    ProgramConfig.JsonFilePath = pathBox.Text;
                    ProgramConfig.JsonFileName = System.IO.Path.Combine(ProgramConfig.JsonFilePath, modelName.Text + ".zip");
                }
                else
                { ProgramConfig.JsonFileName = System.IO.Path.Combine(pathBox.Text, modelName.Text); }
                // Set before Close so the caller sees Export once the window is hidden.
                state = State.Export;
                Close();
            }
        }
        //移动
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void logout_Click(object sender, RoutedEventArgs e)
        {
            // Logout blanks both stored token parts before hiding the window.
            state = State.Logout;
            UserInfoMethod.UpdateSettingString("AccessTokenPart1", "", false);
            UserInfoMethod.UpdateSettingString("AccessTokenPart2", "", false);
            Close();
        }
        //导出层级设置
        private void LevelExort_Click(object sender, RoutedEventArgs e)
        {
            levelSetting.Owner = this;
            levelSetting.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            DataCenter.openingWindows.Add(levelSetting);
            // The hint and border are reset before each showing so a previous validation error is
            // not shown again.
            levelSetting.hintText.Visibility = Visibility.Hidden;
            BrushConverter converter = new BrushConverter();
            levelSetting.offsetBox.BorderBrush = (Brush)converter.ConvertFrom("#FFABADB3");
            levelSetting.ShowDialog();
            DataCenter.openingWindows.Remove(levelSetting);
            // Copied back to DataCenter after every close of the dialog, whichever way it was
            // closed.
            DataCenter.levelSettingOption1 = levelSetting.typeSelection1;
            DataCenter.levelSettingOption2 = levelSetting.typeSelection2;
            DataCenter.levelSettingOption3 = levelSetting.typeSelection3;
            DataCenter.levelSettingOffset = levelSetting.offset;
        }
        //平面视图配置
        private void PlaneExort_Click(object sender, RoutedEventArgs e)
        {
            planeExportSetting.Owner = this;
            planeExportSetting.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            DataCenter.openingWindows.Add(planeExportSetting);
            // A clone of each top-level item is stored in initItemsSourceData before the dialog
            // opens.
            planeExportSetting.initItemsSourceData.Clear();
            foreach (var item in planeExportSetting.ItemsSourceData)
            {
                planeExportSetting.initItemsSourceData.Add(item.Clone(null));
            }

            planeExportSetting.ShowDialog();
            DataCenter.openingWindows.Remove(planeExportSetting);
            // The list is rebuilt from scratch from the tree's check states after the dialog
            // closes.
            elementIds.Clear();
            foreach (var item in planeExportSetting.ItemsSourceData)
            {
                AddElementId(item);
            }
            // With no plane views checked, entry 8 is switched off and the grid refreshed so its
            // checkbox shows the change.
            if(elementIds.Count == 0)
            {
                mainViewModel.ExportSettings[8].IsExport = false;
                datagrid1.Items.Refresh();
            }
        }
        //三维视图配置
        private void Exort3dSetting_Click(object sender, RoutedEventArgs e)
        {
            ExportSetting3D.Owner = this;
            ExportSetting3D.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            DataCenter.openingWindows.Add(ExportSetting3D);
            ExportSetting3D.initItemsSourceData.Clear();
            foreach (var item in ExportSetting3D.ItemsSourceData)
            {
                ExportSetting3D.initItemsSourceData.Add(item.Clone(null));
            }

            // Cleared because AddElementId3D appends captions to these texts.
            List3DViews.Text = "";
            ToolTips3DViews.Text = "";
            
            ExportSetting3D.ShowDialog();
            DataCenter.openingWindows.Remove(ExportSetting3D);
            elementIds3D.Clear();
            // Reset to "" so the summaries are recomputed only from the views checked now.
            DetailLevelStr = "";
            DisplayStyleStr = "";
            foreach (var item in ExportSetting3D.ItemsSourceData)
            {
                AddElementId3D(item);
            }
            if (elementIds.Count == 0)
            {
                mainViewModel.ExportSettings[8].IsExport = false;
                datagrid1.Items.Refresh();
            }
        }
        /// <summary>
        /// Adds a node's ViewId only when it is fully checked (true) and its ViewId is not -1, and
        /// descends into children that are checked or partly checked (null), skipping unchecked
        /// branches. For example, a checked floor group with ViewId -1 adds nothing itself but
        /// still visits its checked plans.
        /// </summary>
        private void AddElementId(TreeViewModel node)
        {
            if (node.IsChecked == true && node.ViewId != -1)
            {
                elementIds.Add((int)node.ViewId);
            }
            foreach (var c in node.Children)
            {
                if (c.IsChecked != false)
                    AddElementId(c);
            }
        }
        /// <summary>
        /// Uses the same traversal as AddElementId, and for each counted view also appends its
        /// caption and folds its detail level and display style into the summaries. For example,
        /// Coarse then Coarse gives "粗略"; a third Fine view turns it into "多种", which then stays
        /// and skips further lookups.
        /// </summary>
        private void AddElementId3D(TreeViewModel node)
        {
            if (node.IsChecked == true && node.ViewId != -1)
            {
                elementIds3D.Add((int)node.ViewId);
                List3DViews.Text += node.Caption + ";";
                ToolTips3DViews.Text += node.Caption + ";";
                if(DetailLevelStr != "多种")
                {
                    View3D view3d = DataCenter.m_document.GetElement(new ElementId((int)node.ViewId)) as View3D;
                    if (DetailLevelStr == "")
                        DetailLevelStr = GetDetailLevel(view3d);
                    else if(DetailLevelStr != GetDetailLevel(view3d))
                        DetailLevelStr = "多种";
                }
                if (DisplayStyleStr != "多种")
                {
                    View3D view3d = DataCenter.m_document.GetElement(new ElementId((int)node.ViewId)) as View3D;
                    if (DisplayStyleStr == "")
                        DisplayStyleStr = GetDisplayStyle(view3d);
                    else if (DisplayStyleStr != GetDisplayStyle(view3d))
                        DisplayStyleStr = "多种";
                }
            }
            foreach (var c in node.Children)
            {
                if (c.IsChecked != false)
                    AddElementId3D(c);
            }
        }

        /// <summary>
        /// Cancelling the close keeps this instance alive; it is only hidden, so its fields stay
        /// readable.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            this.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Turning on entry 7 also forces entry 8 on and shows the tree button; entry 4 shows the
        /// level button.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (mainViewModel.ExportSettings[7].IsExport || mainViewModel.ExportSettings[8].IsExport)
            {
                mainViewModel.ExportSettings[8].IsExport = true;
                treeSetting.Visibility = Visibility.Visible;
            }
            if (mainViewModel.ExportSettings[4].IsExport)
            {
                levelSettingButton.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Turning off entry 8 also clears entry 7, the reverse of the rule in CheckBox_Checked.
        /// </summary>
        private void CheckBox_UnChecked(object sender, RoutedEventArgs e)
        {
            if (!mainViewModel.ExportSettings[8].IsExport)
            {
                treeSetting.Visibility = Visibility.Hidden;
                mainViewModel.ExportSettings[7].IsExport = false;
            }
            if (!mainViewModel.ExportSettings[4].IsExport)
            {
                levelSettingButton.Visibility = Visibility.Hidden;
            }
        }

        private void browse_Click(object sender, RoutedEventArgs e)
        {
            string path = "";
            // The model name plus ".zip" is passed as the suggested file name; the returned path
            // fills pathBox.
            DataCenter.SelectSavePath(modelName.Text + ".zip", out path);
            // Set, and the path warning cleared, whatever path comes back.
            hasChangePath = true;

            pathBox.Text = path;
            BrushConverter converter = new BrushConverter();
            warningText2.Visibility = Visibility.Hidden;
            pathBox.BorderBrush = (Brush)converter.ConvertFrom("#FFCCCCCC");

        }

        private void ModelName_GotFocus(object sender, RoutedEventArgs e)
        {
            // Focusing the name box clears its warning and restores the normal border.
            warningText1.Visibility = Visibility.Hidden;
            BrushConverter converter = new BrushConverter();
            modelName.BorderBrush = (Brush)converter.ConvertFrom("#FFCCCCCC");
        }

        #region 查看视图层级、显示样式
        /// <summary>
        /// Maps the three named detail levels to labels; any other value falls back to the enum
        /// name.
        /// </summary>
        private string GetDetailLevel(View3D view3d)
        {
            switch (view3d.DetailLevel)
            {
                case ViewDetailLevel.Coarse:
                    return "粗略";
                case ViewDetailLevel.Medium:
                    return "中等";
                case ViewDetailLevel.Fine:
                    return "精细";
                default:
                    return view3d.DetailLevel.ToString();
            }
        }
        /// <summary>
        /// Several styles share one label, so e.g. Shading and ShadingWithEdges count as the same
        /// style in the "多种" comparison.
        /// </summary>
        private string GetDisplayStyle(View3D view3d)
        {
            switch (view3d.DisplayStyle)
            {
                case DisplayStyle.Wireframe:
                    return "线框";
                case DisplayStyle.HLR:
                    return "隐藏线";
                case DisplayStyle.Shading:
                case DisplayStyle.ShadingWithEdges:
                    return "着色";
                case DisplayStyle.FlatColors:
                    return "一致的颜色";
                case DisplayStyle.Realistic:
                case DisplayStyle.RealisticWithEdges:
                    return "真实";
                case DisplayStyle.Rendering:
                case DisplayStyle.Raytrace:
                    return "光线追踪";
                default:
                    return view3d.DisplayStyle.ToString();
            }
        } 
        #endregion
    }
    /// <summary>
    /// 数据网格单元格查找的扩展方法
    /// </summary>
    public static class DataGridExtension
    {
        /// <summary>
        /// Finds the row's cell presenter in the visual tree and asks it for the cell container at
        /// columnIndex. If the cell has not been generated yet, scrolls it into view and asks
        /// again; a null row gives null.
        /// </summary>
        public static DataGridCell GetCell(this DataGrid dataGrid, DataGridRow rowContainer, int columnIndex)
        {
            if (rowContainer != null)
            {
                DataGridCellsPresenter presenter = DataGridExtension.GetVisualChild<DataGridCellsPresenter>(rowContainer);
                DataGridCell cell = (DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(columnIndex);
                if (cell == null)
                {
                    dataGrid.ScrollIntoView(rowContainer, dataGrid.Columns[columnIndex]);
                    cell = (DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(columnIndex);
                }
                return cell;
            }
            return null;
        }

        /// <summary>
        /// Depth-first search over the visual tree: each child is tested, then its own subtree, and
        /// the first match in child order is returned, or null if none matches.
        /// </summary>
        public static T GetVisualChild<T>(System.Windows.Media.Visual parent) where T : System.Windows.Media.Visual
        {
            T child = default(T);
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                System.Windows.Media.Visual v = (System.Windows.Media.Visual)VisualTreeHelper.GetChild(parent, i);
                child = v as T;
                if (child == null)
                {
                    child = GetVisualChild<T>(v);
                }
                if (child != null)
                {
                    break;
                }
            }
            return child;
        }
    }
}
