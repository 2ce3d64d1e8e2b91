/*
 * Progress window for an export or an upload to the server, showing step names, a step counter and
 * a percentage. The constructor takes the caller's step list and appends a final step label. Each
 * UpdateStep call can advance the step labels, sets the percentage and pumps the dispatcher so the
 * window repaints while work continues on the same thread. It reads shared DataCenter state: the
 * local-export flag, the list of 3D views and the current view number.
 */
using BelroVio.ViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace BelroVio.View
{
    public partial class Exporting : Window
    {
        public int m_nMinStep;
        public int m_nMaxStep;
        /// <summary>
        /// Set once the window starts closing, so the code holding this window can tell it was
        /// closed.
        /// </summary>
        public bool closed;
        public Exporting(List<string> tList)
        {
            InitializeComponent();
            Closing += Window_Closing;
            this.DataContext = _viewModel;
            m_ListStepName.Clear();
            // The caller's list is used without a copy, so the label added below is appended to
            // the caller's list as well.
            m_ListStepName = tList;
            // Shows the count before the final label is appended. For example, 4 names show 4
            // while the list then holds 5.
            totalStepsNum.Text = tList.Count.ToString();
            if (DataCenter.m_bIsLocalExprot)
            {
                m_ListStepName.Add("即将完成导出");
                titleText.Text = "";
            }
            else
            {
                m_ListStepName.Add("即将完成入库");
            }
            
        }

        /// <summary>
        /// Queues a background-priority callback that ends a nested dispatcher frame. Work at
        /// higher priority, such as rendering, therefore runs before control returns.
        /// </summary>
        public void DoEvents()
        {
            DispatcherFrame dispatcherFrame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, (DispatcherOperationCallback)delegate (object f)
            {
                ((DispatcherFrame)f).Continue = false;

                return null;
            }, dispatcherFrame);
            Dispatcher.PushFrame(dispatcherFrame);
        }
        /// <summary>
        /// Sets the index of the name that the next changing UpdateStep call shows as current.
        /// </summary>
        public void SetStep(int nStep)
        {
            m_nStep = nStep;
        }

        public void UpdateStep(double process, bool change)
        {
            topHint.Visibility = Visibility.Visible;
            botHint.Visibility = Visibility.Visible;
            if(DataCenter.exportViewIds3D.Count > 1)
            {
                topHint.Text = "本次共导出" + DataCenter.exportViewIds3D.Count + "个视图，请耐心等待";
            }
            
            if(change)
            {
                // With several views, the current label shows the view number instead of the step
                // name.
                if (DataCenter.exportViewIds3D.Count > 1)
                {
                    curStepName.Text = "正在导出第" + DataCenter.cur3DViewNo + "个视图";
                }
                else
                {
                    curStepName.Text = m_ListStepName[m_nStep];
                }
                
                curStepNum.Text = m_nStep.ToString();
                // Each changing call reads the entry after the one it advances past. Starting from
                // 0 with N caller names (N+1 entries), at most N changing calls stay within the
                // list.
                m_nStep++;
                nextStepName.Text = m_ListStepName[m_nStep];
            }
            // Rounded to a whole number. Only values above 100 are clamped, so 99.6 becomes 100
            // and 150 becomes 100.
            Process = Math.Round(process);
            if (Process > 100)
            {
                Process = 100;
            }

            DoEvents();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
           
        }



        private void Window_Closing(object sender, CancelEventArgs e)
        {
            closed = true;
        }

        /// <summary>
        /// A local export just closes. Otherwise a cancel request goes to the server, a modal
        /// warning appears if the result is null or its code is not "SUCCESS", and the window
        /// closes in either case.
        /// </summary>
        private void Button_Close(object sender, RoutedEventArgs e)
        {
            if(DataCenter.m_bIsLocalExprot)
            {
                Close();
            }
            else
            {
                string message = "";
                var cancelParseResult = BelroVio.Common.NetMethods.Cancel(ref message);

                if (cancelParseResult == null || cancelParseResult.code != "SUCCESS")
                {
                    BelroVio.View.Warning warning = new BelroVio.View.Warning((int)BelroVio.View.Warning.StateCode.SendCancelRequestFailed, "发起取消解析请求失败");
                    warning.ShowDialog();
                }

                Close();
            }
            
            
        }

        

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        public double Process
        {
            get { return _viewModel.ProcessValue; }
            // Also writes the value into processNum, so the percentage text follows every
            // assignment.
            set { _viewModel.ProcessValue = value; processNum.Text = _viewModel.ProcessValue + "%"; }
        }
        
        private ExportingViewModel _viewModel = new ExportingViewModel();
        private int m_nStep = 0;
        private List<string> m_ListStepName = new List<string>();
    }
}
