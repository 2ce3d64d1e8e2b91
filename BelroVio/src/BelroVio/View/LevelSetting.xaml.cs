/*
 * Edits three selection choices and a numeric offset, keeping the last confirmed values in public
 * fields that callers read after the window hides. The two radio buttons decide which controls are
 * active: the first enables combobox1, and the second enables combobox2 and the offset box.
 * Confirming validates the offset and copies the controls into the fields; cancelling copies the
 * fields back into the controls. Closing only hides the window, so the same instance and its
 * fields persist between showings. It can also collect a new server address through a child
 * dialog.
 */
using BelroVio.Common;
using BelroVio.View.ConfigSubwindow;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BelroVio.View
{
    public partial class LevelSetting : Window
    {
        /// <summary>
        /// 0 when radio1 was confirmed, 1 for radio2.
        /// </summary>
        public int typeSelection1 = 0;
        /// <summary>
        /// Confirmed selected indexes of combobox1 and combobox2 respectively.
        /// </summary>
        public int typeSelection2 = 0;
        public int typeSelection3 = 0;
        public float offset = 0;

        public LevelSetting()
        {
            InitializeComponent();

            // Field initializers have already run, so every field is 0 here and radio1 starts
            // checked.
            if (typeSelection1 == 0)
            {
                radio1.IsChecked = true;
            }
            else
            {
                radio2.IsChecked = true;
            }

            combobox1.SelectedIndex = typeSelection2;
            combobox2.SelectedIndex = typeSelection3;
            offsetBox.Text = offset.ToString();

            hintText.Visibility = Visibility.Hidden;
            BrushConverter converter = new BrushConverter();
            // The same border colour that OffsetBox_GotFocus restores after a validation error.
            offsetBox.BorderBrush = (Brush)converter.ConvertFrom("#FFABADB3");
        }

        /// <summary>
        /// 窗口加载完成
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// 确定按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Confirm_Clic(object sender, RoutedEventArgs e)
        {
            // TryParse uses the current culture's number format; unparseable text keeps the window
            // open and shows an error.
            if (float.TryParse(offsetBox.Text, out float tmp))
            {
                // Bounds are inclusive: 1000000 and -1000000 are accepted, while 1000000.5 is
                // rejected and nothing is saved.
                if (tmp > 1000000 || tmp < -1000000)
                {
                    hintText.Visibility = Visibility.Visible;
                    hintText.Text = "偏移超过最大范围";
                    BrushConverter converter = new BrushConverter();
                    offsetBox.BorderBrush = (Brush)converter.ConvertFrom("Red");
                    return;
                }
                // Fields change only after the offset passes both checks, so a rejected entry
                // leaves every field as it was.
                offset = tmp;
                if (radio1.IsChecked == true)
                    typeSelection1 = 0;
                else
                    typeSelection1 = 1;

                typeSelection2 = combobox1.SelectedIndex;
                typeSelection3 = combobox2.SelectedIndex;

                Close();
            }
            else
            {
                hintText.Visibility = Visibility.Visible;
                hintText.Text = "偏移输入不合法";
                BrushConverter converter = new BrushConverter();
                offsetBox.BorderBrush = (Brush)converter.ConvertFrom("Red");
            }
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Restores the controls from the last confirmed values, so edits made since then are
            // dropped before the window hides.
            if (typeSelection1 == 0)
            {
                radio1.IsChecked = true;
            }
            else
            {
                radio2.IsChecked = true;
            }

            combobox1.SelectedIndex = typeSelection2;
            combobox2.SelectedIndex = typeSelection3;
            offsetBox.Text = offset.ToString();

            Close();
        }

        /// <summary>
        /// 添加新的服务器地址
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click_add(object sender, RoutedEventArgs e)
        {
            AddAddress addAddress = new AddAddress();
            addAddress.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            addAddress.Owner = this;
            // The dialog is tracked in DataCenter.openingWindows only while it is shown modally.
            DataCenter.openingWindows.Add(addAddress);
            addAddress.ShowDialog();
            DataCenter.openingWindows.Remove(addAddress);

            // An empty text box means no address is added.
            if (addAddress.AddressTextBox.Text != "")
            {
                UserInfoMethod.AddAddress(addAddress.AddressTextBox.Text);
            }
        }

        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click_edit(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click_delet(object sender, RoutedEventArgs e)
        {
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Hiding instead of closing keeps this instance and its confirmed fields for the next
            // showing.
            e.Cancel = true;
            this.Visibility = Visibility.Hidden;
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Leaves the key unhandled so it still reaches the text box.
            e.Handled = false;
        }

        private void OffsetBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Entering the box clears any earlier error message and red border.
            hintText.Visibility = Visibility.Hidden;
            BrushConverter converter = new BrushConverter();
            offsetBox.BorderBrush = (Brush)converter.ConvertFrom("#FFABADB3");
        }

        /// <summary>
        /// Each radio handler enables only the controls that belong to its mode and disables the
        /// rest.
        /// </summary>
        private void Radio1_Checked(object sender, RoutedEventArgs e)
        {
            combobox1.IsEnabled = true;
            combobox2.IsEnabled = false;
            offsetBox.IsEnabled = false;
        }

        private void Radio2_Checked(object sender, RoutedEventArgs e)
        {
            combobox1.IsEnabled = false;
            combobox2.IsEnabled = true;
            offsetBox.IsEnabled = true;

        }
    }
}
