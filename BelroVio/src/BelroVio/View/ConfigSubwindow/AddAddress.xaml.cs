/*
 * A dialog with a text box for a server address. Both buttons only close the window, and dragging
 * the grid with the left button moves it.
 */
using System.Windows;
using System.Windows.Input;

namespace BelroVio.View.ConfigSubwindow
{
    /// <summary>
    /// 调用者在关闭后读取 AddressTextBox，非空即保存；所以 × 关闭时先清空文本。
    /// </summary>
    public partial class AddAddress : Window
    {
        public AddAddress()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            AddressTextBox.Text = "";
            Close();
        }

        private void Button_Click_Confirm(object sender, RoutedEventArgs e)
        {
            // The typed text is left as it is for the caller to read.
            Close();
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
