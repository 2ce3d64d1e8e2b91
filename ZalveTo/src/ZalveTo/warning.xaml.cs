/*
 * Code-behind for a modal message window whose illustration is picked by index and whose text is
 * passed in. ExportCmd shows it after an update attempt, with index 1 for success and 0 for
 * failures. confirm becomes true only through Button_Click_Confirm; the plain close button leaves
 * it false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


using System.Windows.Interop;
using System.Windows.Media.Imaging;

using System.Windows.Controls.Primitives;
using Microsoft.Win32;

namespace ZalveTo
{
    public partial class Warning : Window
    {
        public bool confirm;
        public Warning(int imgIndex, string warningText)
        {
            InitializeComponent();
            // Only indexes 0, 1 and 3 set an image; any other index, including 2, leaves
            // warningImage as the XAML defines it.
            switch (imgIndex)
            {
                case 0:
            this.warningImage.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/ZalveTo;component/Resources/插画_服务无法访问.png"));
                    break;
                case 1:
            this.warningImage.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/ZalveTo;component/Resources/插画_更新成功.png"));
                    break;
                case 3:
            this.warningImage.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/ZalveTo;component/Resources/插画_网络状态不佳.png"));
                    break;
            }
            this.text.Text = warningText;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void Button_Click_Confirm(object sender, RoutedEventArgs e)
        {
            this.confirm = true;
            this.Close();
        }
    }
}
