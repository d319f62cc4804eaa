using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace TalkMouseUiCore
{
    /// <summary>
    /// AiPromptWindow.xaml の相互作用ロジック
    /// 接続中のデバイスのプロンプトを編集して保存する。
    /// </summary>
    public partial class AiPromptWindow : Window
    {
        private UiHandler? uiRef;
        private ObservableCollection<PromptEntry> prompts = [];

        public AiPromptWindow()
        {
            InitializeComponent();
            uiRef = null;
        }

        public void SetUiRef(ref UiHandler uiRef)
        {
            this.uiRef = uiRef;
        }

        /// <summary>
        /// 表示する時は接続中のデバイスのプロンプトを読み込み直す。
        /// </summary>
        public void SetVisibility(bool isVisible)
        {
            Dispatcher.Invoke(() =>
            {
                if (isVisible)
                {
                    prompts = AiHelper.LoadPrompts(uiRef!.connectedDeviceUuid);
                    PromptGrid.ItemsSource = prompts;
                    Show();
                    Activate();
                }
                else
                {
                    Hide();
                }
            });
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // 編集中のセルも保存に含める
            PromptGrid.CommitEdit(DataGridEditingUnit.Row, true);
            AiHelper.StorePrompts(uiRef!.connectedDeviceUuid, prompts);
            uiRef.previewRef!.UpdatePromptDropdownItems();
        }

        public void OnClosing(object? sender, CancelEventArgs e)
        {
            // 閉じずに隠すだけにして、同じウィンドウを再表示する
            e.Cancel = true;
            Hide();
        }
    }
}
