/*
 * Splash window that starts hidden and is shown or hidden on request, plus a method that raises a
 * Windows toast notification.
 */
using System.Windows;
using System.Windows.Media.Effects;
using System.CodeDom.Compiler;
using Microsoft.Toolkit.Uwp.Notifications;

namespace TalkMouseUiCore
{
    public partial class SplashScreen : Window
    {
        public SplashScreen()
        {
            InitializeComponent();
            Hide();
        }

        public void ToggleSplashScreen(bool isShow)
        {
            if(isShow)
            {
                Show();
            }
            else
            {
                Hide();
            }
        }

        /// <summary>
        /// Two-line toast saying the app started normally and that settings can be changed from the
        /// tray.
        /// </summary>
        public void ShowSettingNotification()
        {
               new ToastContentBuilder()
                    .AddText("トークマウスは正常に起動しました")
                    .AddText("設定はトレイで変更できます。")
                    .Show();
        }
    }
}
