/*
 * A message dialog whose visible buttons depend on kind. After it closes, the caller reads confirm
 * and cancel. Each stays false unless its own button was clicked, so closing through closeButton
 * leaves both false. Dragging the grid moves the window.
 */
using System.Windows;
using System.Windows.Input;

namespace BelroVio.View
{
    /// <summary>
    /// 提示窗口。kind 0、5、6 是是/否询问（confirm）；7 有三种结果：confirm = 保存并继续，
    /// cancel = 仅保存，直接关闭 = 都不；其余是只有确定按钮的通知。
    /// </summary>
    public partial class Warning : Window
    {
        public enum StateCode
        {
            SendCancelRequestFailed = 2
        }

        public bool confirm;
        public bool cancel;

        public Warning(int kind, string warningText)
        {
            InitializeComponent();
            this.text.Text = warningText;
            switch (kind)
            {
                case 0:
                case 5:
                case 6:
                    // Kinds 0, 5 and 6 keep the confirm and close buttons.
                    cancelButton.Visibility = Visibility.Collapsed;
                    break;
                case 7:
                    // Kind 7 keeps all three buttons, with confirm relabelled.
                    confirmButton.Content = "保存并继续";
                    break;
                default:
                    // Any other kind, including negative values, shows only the confirm button.
                    cancelButton.Visibility = Visibility.Collapsed;
                    closeButton.Visibility = Visibility.Collapsed;
                    break;
            }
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

        private void Button_Click_Cancel(object sender, RoutedEventArgs e)
        {
            this.cancel = true;
            this.Close();
        }
    }
}
