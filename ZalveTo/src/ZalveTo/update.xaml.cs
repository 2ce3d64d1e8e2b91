/*
 * Code-behind for the modal update prompt that CheckUpdate opens with a four-item info list. The
 * constructor fills the version, date and notes text from that list, and the caller reads
 * needUpdate after ShowDialog returns. needUpdate starts true and only Button_Click clears it, so
 * every other way of closing counts as accepting the update. The window can be dragged by its
 * grid, and a details toggle resizes it while showing or hiding the notes panel.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;


using System.Drawing;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

using System.Windows.Controls.Primitives;
using Microsoft.Win32;

namespace ZalveTo
{
    /// <summary>
    /// update.xaml 的交互逻辑
    /// </summary>
    public partial class Update : Window
    {
        public bool needUpdate=true;
        private List<string> infos = new List<string>();
        /// <summary>
        /// infos must hold at least four items, indexed as CheckUpdate builds them; fewer throws
        /// ArgumentOutOfRangeException before the window appears.
        /// </summary>
        public Update(List<string> infos)
        {
            InitializeComponent();
            this.infos = infos;
            this.newVersion.Text = "最新版本："+infos[1];
            this.newVersionDate.Text = "新版发布时间："+infos[2];
            this.curVersion.Text = "当前版本："+infos[0];
            this.MoreInfotTitle.Text = infos[1];
            this.MoreInfotBody.Text = infos[3];
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            needUpdate = false;
            this.Close();
        }

        private void Button_update(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        /// <summary>
        /// Opens a fixed download page with the shell's default handler; needUpdate and the window
        /// are left unchanged.
        /// </summary>
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://downloads.example/downLoad/tool");
        }

        /// <summary>
        /// The current caption text decides the state. The icon, caption, window height (642
        /// expanded, 502 collapsed) and details panel visibility then switch together, so the
        /// caption must keep matching the literal compared here.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Button moreInfoButton = (Button)sender;
            if(isMoreInfoOpen.Text=="查看详细信息")
            {
                ((System.Windows.Controls.Image)moreInfoButton.Content).Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/ZalveTo;component/Resources/icon_隐藏.png"));
                this.isMoreInfoOpen.Text = "隐藏详细信息";
                this.Height = 642;
                this.MoroInfo.Visibility = Visibility.Visible;
            }
            else
            {
                ((System.Windows.Controls.Image)moreInfoButton.Content).Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/ZalveTo;component/Resources/icon_展开.png"));
                this.isMoreInfoOpen.Text = "查看详细信息";
                this.Height = 502;
                this.MoroInfo.Visibility = Visibility.Hidden;
            }
        }
    }
}
