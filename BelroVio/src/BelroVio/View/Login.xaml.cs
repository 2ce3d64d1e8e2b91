/*
 * Prefills the form from saved settings and signs in through NetMethods.GetAccessTokenAsync. On
 * success it copies the result into UserInfoMethod and NetMethods and saves the address and the
 * remember flag. When remember is checked it also saves the credentials and the token, split into
 * two halves. m_bSignedIn ties SignIn to Window_Closing. Window_Loaded may sign in at once when
 * constructed with canAutoLogin.
 */
using BelroVio.Common;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace BelroVio
{
    /// <summary>
    /// 登录窗口。成功时设置 UserInfoMethod 和 NetMethods 的登录信息并关闭；失败时显示原因，窗口不关。
    /// 未登录成功就关闭时 accessToken 为 "exit"。
    /// </summary>
    public partial class Login : Window
    {
        private bool m_bCanAutoLogin;
        private bool m_bSignedIn;

        public Login(bool canAutoLogin)
        {
            InitializeComponent();
            m_bCanAutoLogin = canAutoLogin;
            // The address list is read once here; addresses saved later appear only in a new
            // window.
            addressBox.ItemsSource = UserInfoMethod.GetAddressList();
            addressBox.Text = UserInfoMethod.GetSettingString("ConfigAddress");
            appKeyBox.Text = UserInfoMethod.GetSettingString("AppKey");
            userNameBox.Text = UserInfoMethod.GetSettingString("UserName");
            // Compared with "True", which is what bool.ToString() stores in SignIn.
            if (UserInfoMethod.GetSettingString("IsRemember") == "True")
            {
                rememberBox.IsChecked = true;
                // The password is prefilled only for a remembered login.
                passwordBox.Password = UserInfoMethod.GetSettingString("Password");
            }
        }

        /// <summary>
        /// 记住了登录（且令牌未被退出登录清空）时直接用保存的信息重新登录：
        /// 只有登录请求会设置 NetMethods.APIUrl，所以不直接沿用旧令牌。
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            string token = UserInfoMethod.GetSettingString("AccessTokenPart1") + UserInfoMethod.GetSettingString("AccessTokenPart2");
            // Missing keys come back as "", so an unsaved or cleared token skips auto sign-in.
            if (m_bCanAutoLogin && rememberBox.IsChecked == true && token != "")
            {
                SignIn();
            }
        }

        private void Button_Click_Login(object sender, RoutedEventArgs e)
        {
            SignIn();
        }

        private void SignIn()
        {
            string address = addressBox.Text;
            string appKey = appKeyBox.Text;
            string userName = userNameBox.Text;
            string password = passwordBox.Password;
            bool isRemember = rememberBox.IsChecked == true;
            string rstString = "";
            // Called synchronously; on failure rstString carries the text shown in hintText.
            var result = NetMethods.GetAccessTokenAsync(address, appKey, userName, password, isRemember, ref rstString);
            // A null result or any code other than "SUCCESS" keeps the window open and changes no
            // shared state.
            if (result == null || result.code != "SUCCESS")
            {
                hintText.Text = rstString;
                return;
            }
            string token = result.data.access_token;
            UserInfoMethod.accessToken = token;
            // Only the first entry of modelDb is used.
            UserInfoMethod.modelDb = result.data.modelDb[0];
            // Falls back to the account name when fullName is null or empty.
            UserInfoMethod.userName = string.IsNullOrEmpty(result.data.user.fullName) ? result.data.user.name : result.data.user.fullName;
            NetMethods.ConfigAddress = address;
            NetMethods.AppKey = appKey;
            NetMethods.UserName = userName;
            NetMethods.Password = password;
            NetMethods.IsAutoLogin = isRemember;
            // Every successful sign-in adds the address to the saved list, remembered or not.
            UserInfoMethod.AddAddress(address);
            // The flag is always saved, while the other keys are written only when remembering, so
            // unchecking leaves earlier values in the file but stops their prefill and auto
            // sign-in.
            UserInfoMethod.UpdateSettingString("IsRemember", isRemember.ToString(), true);
            if (isRemember)
            {
                UserInfoMethod.UpdateSettingString("ConfigAddress", address, true);
                UserInfoMethod.UpdateSettingString("AppKey", appKey, true);
                UserInfoMethod.UpdateSettingString("UserName", userName, true);
                UserInfoMethod.UpdateSettingString("Password", password, true);
                // For a 9-character token the first half holds 4 characters and the second 5;
                // Window_Loaded concatenates them back.
                UserInfoMethod.UpdateSettingString("AccessTokenPart1", token.Substring(0, token.Length / 2), true);
                UserInfoMethod.UpdateSettingString("AccessTokenPart2", token.Substring(token.Length / 2), true);
            }
            // Must be set before Close, because Close raises Window_Closing, which reads it.
            m_bSignedIn = true;
            Close();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Closing without a successful sign-in makes Window_Closing set accessToken to "exit".
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!m_bSignedIn)
            {
                UserInfoMethod.accessToken = "exit";
            }
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
