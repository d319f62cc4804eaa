using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace TalkMouseUiCore;

/// <summary>
/// HistoryWindow.xaml の相互作用ロジック
/// </summary>
public partial class HistoryWindow : Window
{
    /// <summary>
    /// Only null until SetUiRef is called; InitializeHistory, the delete handler and the checkbox
    /// handler dereference it, so SetUiRef must run before the window is shown or used.
    /// </summary>
    private UiHandler? uiRef;
    private ObservableCollection<string> historyList;

    private const string WINDOW_TITLE = "トークマウス・送信歴史管理";

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public HistoryWindow()
    {
        // Starts empty so the selection handler can read Count before any history has been loaded.
        historyList = [];
        InitializeComponent();
        uiRef = null;
    }

    /// <summary>
    /// 保存された送信歴のファイルを探して読み込む
    /// </summary>
    public void InitializeHistory()
    {
        // Reloads from storage on every show, so edits made elsewhere while the window was hidden
        // replace whatever this window held.
        historyList = PathHelper.LoadHistoryData(uiRef!.connectedDeviceUuid);
        UpdateDataContext();
    }

    /// <summary>
    /// UI上に表示されている履歴の情報を更新
    /// </summary>
    public void UpdateDataContext()
    {
        // UIはメインスレッドのコンテキストしか変更できないので、Invokeを使用
        Dispatcher.Invoke(() =>
        {
            // A fresh context is built from the current list on each call, so the grid always
            // mirrors historyList after a load or delete.
            var dataProvider = new HistoryDataContext(historyList);
            DataContext = dataProvider;
            HistoryGrid.DataContext = dataProvider.dataSet.Tables[0].DefaultView;
        });
    }

    /// <summary>
    /// uiRefをセットする
    /// </summary>
    /// <param name="uiRef"></param>
    public void SetUiRef(ref UiHandler uiRef)
    {
        this.uiRef = uiRef;
    }

    /// <summary>
    /// Windowが閉じられたとき、終了せず隠す処理のため、このメソッドを実行する
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void OnClosing(object? sender, CancelEventArgs e)
    {
        // Cancelling the close keeps this instance alive so it can be shown again; only Hide is
        // performed.
        e.Cancel = true;
        Hide();
    }

    /// <summary>
    /// 履歴Windowを表示または非表示にする
    /// </summary>
    /// <param name="isVisible"></param>
    public void SetVisibility(bool isVisible)
    {
        if (isVisible)
        {
            // History is reloaded before Show so the grid never briefly displays the previous
            // device's or stale entries.
            InitializeHistory();
            Dispatcher.Invoke(() => Show());
        }
        else
        {
            Dispatcher.Invoke(() => Hide());
        }
    }

    /// <summary>
    /// 履歴の選択肢のクリックイベント
    /// </summary>
        /// <param name="sender"></param>
    /// <param name="e"></param>
    private void HistoryGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Guards against -1 (no selection) and against a grid row that no longer has a matching
        // list entry after a refresh. The grid lists the newest entry first, so row 0 is the
        // last entry of historyList.
        if (HistoryGrid.SelectedIndex >= 0 && HistoryGrid.SelectedIndex < historyList.Count)
        {
            HistoryTextbox.Text = historyList[historyList.Count - 1 - HistoryGrid.SelectedIndex];
        }
    }

    /// <summary>
    /// 対象のデータを使用するイベント
    /// </summary>
        /// <param name="sender"></param>
    /// <param name="e"></param>
    private void UseHistory_Click(object sender, RoutedEventArgs e)
    {
        // The button's Opacity is bound to column 1, the entry's 1-based position in historyList:
        // an Opacity of 3 gives index 2. The cast truncates, so the value must be a whole number.
        var targetIndex = (int)((Button)sender).Opacity - 1;
        ActionHandler.VoiceStartAndFinish(["", historyList[targetIndex]], ref uiRef!);
        SetVisibility(false);
    }

    /// <summary>
    /// 対象のデータを削除するイベント
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void DeleteHistory_Click(object sender, RoutedEventArgs e)
    {
        // Marking the event handled in the preview phase stops the DataGrid from also treating the
        // press as a row selection.
        e.Handled = true;
        var targetIndex = (int)((Button)sender).Opacity - 1;

        if (MessageHelper.IsYes("このデータを削除しますか？", WINDOW_TITLE))
        {
            // The removal is persisted at once with the whole list, and the grid is rebuilt so the
            // 1-based numbers in column 1 stay aligned with list positions.
            historyList.RemoveAt(targetIndex);
            PathHelper.StoreHistoryData(uiRef!.connectedDeviceUuid, historyList);
            HistoryTextbox.Text = "";
            UpdateDataContext();
        }
    }

    /// <summary>
    /// 履歴を保存するチェックボックスの状態を設定する
    /// </summary>
    /// <param name="isChecked"></param>
    public void SetSaveHistoryCheckbox(bool isChecked)
    {
        // どこから呼ばれるかわからない（MobileUIの別スレッド）ため、コンテキストを指定して変更
        Dispatcher.Invoke(() => SaveHistoryCheckbox.IsChecked = isChecked);
    }

    /// <summary>
    /// 履歴を保存するチェックボックスが押されたときに状態を更新する(DeviceUUIDが必要)
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void SaveHistoryCheckbox_Clicked(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool; an indeterminate (null) state is stored as false.
        uiRef!.userSettings.isSaveHistory = SaveHistoryCheckbox.IsChecked.HasValue && SaveHistoryCheckbox.IsChecked.Value;
        PathHelper.StoreUserSettings(uiRef.connectedDeviceUuid, uiRef.userSettings);
    }
}
