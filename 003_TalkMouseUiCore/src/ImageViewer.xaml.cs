using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace TalkMouseUiCore
{
    /// <summary>
    /// ImageViewer.xaml の相互作用ロジック
    /// スマホから受け取った画像を一覧で表示する。
    /// </summary>
    public partial class ImageViewer : Window
    {
        public ImageViewer()
        {
            InitializeComponent();
        }

        public void Clear()
        {
            Dispatcher.Invoke(() => ImageList.Children.Clear());
        }

        /// <summary>
        /// 画像のバイト列を読み込んで一覧の最後に加える。
        /// </summary>
        public void AddImage(byte[] bytes)
        {
            Dispatcher.Invoke(() =>
            {
                ImageList.Children.Add(new Image { Source = Tray.BytesToImageSource(bytes), Margin = new Thickness(0, 0, 0, 8) });
            });
        }

        public void SetVisibility(bool isVisible)
        {
            Dispatcher.Invoke(() =>
            {
                if (isVisible)
                {
                    Show();
                    Activate();
                }
                else
                {
                    Hide();
                }
            });
        }

        public void OnClosing(object? sender, CancelEventArgs e)
        {
            // 閉じずに隠すだけにして、次の画像で同じウィンドウを使う
            e.Cancel = true;
            Hide();
        }
    }
}
