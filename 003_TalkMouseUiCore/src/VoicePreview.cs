using Makaretu.Dns;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace TalkMouseUiCore
{
    /// <summary>
    /// VoicePreview.xaml の相互作用ロジック
    /// </summary>
    public partial class VoicePreview : System.Windows.Window
    {
        [DllImport("user32.dll", EntryPoint = "SetClassLong")]
        public static extern uint SetClassLongPtr32(IntPtr hWnd, int nIndex, uint dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetClassLongPtr")]
        public static extern IntPtr SetClassLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll")]
        private static extern IntPtr GetSysColorBrush(int nIndex);


        // This is for manually sending windows messages
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessageA", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int RegisterWindowMessage(string lpString);

        [DllImport("user32.dll")]
        public static extern bool RegisterShellHookWindow(IntPtr handle);
        /// <summary>
        /// HWND_MESSAGE is the parent handle used for message-only windows.
        /// </summary>
        public static IntPtr HWND_MESSAGE = new IntPtr(-3);
        private static int _msg;

        // WM_SYSCOMMAND standard constants as documented in MSDN WM_SYSCOMMAND.
        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_MOVE = 0xF010;

        //Caret IDs
        private const int CARET_PREVIEW_ID = 0;
        private const int CARET_AI_ID = 1;

        //Memory for generating partial words
        private string currentWord;
        private string currentMemory;
        private string prePromptMemory;

        //UI Handler ref for accessing prompts
        private UiHandler uiRef;
        //Memory for prompt dropdown list
        private ObservableCollection<PromptEntry> promptList;

        //To track when the AI is processing, for locking the window
        private bool isSendingToAi;

        //To track when the voice model is processing, for locking the window and un-caching start commands
        private bool isRecognizing;

        //To determine whether sending is ok; an easier access method for Button.IsEnabled
        private bool canSend;

        //To track when clicking may need to be disabled in order to not crash target apps
        private bool isPasting;

        //These handle the two textboxes independently
        private TextboxSelectionManager previewTextboxManager;
        private TextboxSelectionManager aiTextboxManager;

        //This is tracking the last-referenced textbox
        private TextboxSelectionManager activeTextboxManagerRef;


        const string CANNOT_INPUT = "テキストボックスが選択されていないため音声認識が転送できません。";
        const string CANNOT_SELECT = "最も最近フォーカス中だったアプリをアクセスできません。";
        const string WINDOW_TITLE = "トークマウス・音声認識結果";
        const string PROCESSING_LABEL = "認識結果受付中...";
        const string PROCESSING_TOOLTIP = "現在認識結果送信中のためこの機能がご利用できません。";
        const string PROMPT_LABEL = "依頼用プロンプト：";
        const string REQUIRES_PAYMENT = "この機能は有料です。";
        const string INPUT_DESTINATION_TOOLTIP = "転送先：";
        const string CANNOT_INPUT_TOOLTIP = "転送できない可能性あります。対象にしたいテキストボックスをもう一回クリックしてください。";
        const int NORMAL_HEIGHT = 250;
        const int FULL_HEIGHT = 460;


        public VoicePreview()
        {
            this.currentWord = "";
            this.currentMemory = "";
            this.prePromptMemory = "";
            InitializeComponent();
            this.FixResizeBackgroundColor();
            // ShowActivated false keeps focus in the target app when the window first appears.
            this.ShowActivated = false;
            this.Title = WINDOW_TITLE;
            this.uiRef = null;

            this.CanInputIndicatorRectangle.ToolTip = CANNOT_INPUT_TOOLTIP;

            this.previewTextboxManager = new TextboxSelectionManager(ref this.PreviewTextBox);
            this.aiTextboxManager = new TextboxSelectionManager(ref this.AiOutputTextBox);
            this.SetActiveTextboxManager(ref this.previewTextboxManager);

            this.SetUpHooks();
        }




        private void SetUpHooks()
        {
            // This runs from the constructor, after FixResizeBackgroundColor has already created
            // the handle, so FromHwnd gets a real window here.
            var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);

            source.AddHook(WndProc);

            // The same hook is added twice, so WndProc runs two times for every message; it only
            // sets handled, so running it again changes nothing.
            source.AddHook(WndProc);
        }

        protected IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // While an AI request is running, moves started from the system menu or the title bar
            // are swallowed, so the window stays put under the spinning border.
            if (this.isSendingToAi && msg == WM_SYSCOMMAND)
            {
                // The low four bits of a WM_SYSCOMMAND wParam are used by the system, so they are
                // masked off before comparing with SC_MOVE.
                var command = wParam.ToInt32() & 0xfff0;
                if (command == SC_MOVE)
                {
                    // cancel moving the window
                    handled = true;
                }
            }
            // Returning zero with handled left false passes every other message on to WPF.
            return IntPtr.Zero;
        }

        private void SetActiveTextboxManager(ref TextboxSelectionManager managerRef)
        {
            this.activeTextboxManagerRef = managerRef;
        }

        private void FixResizeBackgroundColor()
        {
            // EnsureHandle creates the native window before the window is shown, so the class
            // background can be changed from the constructor.
            var intPtr = new WindowInteropHelper(this).EnsureHandle();
            // IntPtr.Size is 8 in a 64-bit process, where SetClassLongPtr is the export to call; a
            // 32-bit process uses SetClassLong, which takes a 32-bit value.
            if (IntPtr.Size > 4)
            {
                // Class index -10 (GCL_HBRBACKGROUND) with value 5 swaps the window class
                // background brush, so the area exposed while resizing is painted with that brush
                // instead of the default.
                SetClassLongPtr64(intPtr, -10, (IntPtr)5); // GCL_HBRBACKGROUND = -10
            }
            else
            {
                SetClassLongPtr32(intPtr, -10, 5); // do it this way for 32 bit, for some reason it blows up for 64
            }
        }

        public void SetUiRef(ref UiHandler uiRef)
        {
            this.uiRef = uiRef;
        }


        public void UpdatePermissions()
        {
            this.ToggleAiFeaturesIfPermitted();
        }

        public void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is cancelled and the window hidden, so the same instance and its state can
            // be shown again.
            e.Cancel = true; // just hide instead
            this.Hide();
        }

        public void UpdatePromptDropdownItems()
        {
            this.Dispatcher.Invoke(() =>
            {
                this.promptList = AiHelper.LoadPrompts(this.uiRef.connectedDeviceUuid);
                this.PromptSelectionDropdown.ItemsSource = this.promptList;
                this.UpdateDropdownIndex();
            });
        }

        private void UpdateDropdownIndex()
        {
            var index = this.uiRef.userSettings.defaultPromptIndex;
            // A stored index that is negative or past the loaded list falls back to 0. For
            // example, 5 saved with only 3 prompts gives 0.
            if (index < 0 || this.PromptSelectionDropdown.Items.Count - 1 < index)
            {
                this.PromptSelectionDropdown.SelectedIndex = 0;
            }
            else
            {
                this.PromptSelectionDropdown.SelectedIndex = index;
            }
        }

        public void SetCurrentWord(string word)
        {
            this.Dispatcher.Invoke(() =>
            {
                if (this.WindowState == WindowState.Minimized)
                {
                    this.WindowState = WindowState.Normal;
                }
                if (!uiRef.rainbowAnimRef.IsSpinning())
                {
                    this.uiRef.rainbowAnimRef.SpinForever(this, RainbowBorderAnimation.Palette.ElvoVex); // No need to do shrink since the whole screen is blocked here
                }
                this.currentWord = word;
                this.activeTextboxManagerRef.SetTemporaryContent(word);
            });
        }

        public void CommitWord(string word)
        {
            this.Dispatcher.Invoke(() =>
            {
                this.uiRef.rainbowAnimRef.StopSpin();
                // PutWordAtCaret returns the full text with the word inserted; the caret then
                // moves past the word, so the next committed word follows it.
                this.currentMemory = this.activeTextboxManagerRef.PutWordAtCaret(word);
                this.currentWord = "";                // set preview content but don't set memory
                this.activeTextboxManagerRef.CommitContent(this.currentMemory, false);
                this.activeTextboxManagerRef.IncrementCaret(word.Length);

                // prePromptMemory follows the last committed text, so Send and the AI request both
                // use what has been recognized so far.
                this.prePromptMemory = this.currentMemory;
            });
        }

        public string GetResult()
        {
            return this.currentMemory;
        }

        public void ClearMemory(bool forceClear = false)
        {
            this.Dispatcher.Invoke(() =>
            {
                // A clear not forced by the user is skipped while the window is visible or either
                // box still has text, so the user's input is kept.
                if (! forceClear)
                {
                    // If this window is trying to clear stuff while its showing, it's probably an error.. in which case, don't destroy the user input.
                    // Also if either of the textboxes have any content, we don't want the main window triggering a clear either
                    if (this.Visibility == Visibility.Visible || this.previewTextboxManager.HasContent() || this.aiTextboxManager.HasContent())
                    {
                        return;
                    }
                }
                this.currentWord = "";
                this.currentMemory = "";
                this.prePromptMemory = "";
                // Focus stays on the AI box when it still has text, so it remains the target for
                // editing and sending.
                if (! this.aiTextboxManager.HasContent())
                {
                    this.SetActiveTextboxManager(ref this.previewTextboxManager);
                }
                _ = this.previewTextboxManager.CommitContent("", true);
                if (forceClear)
                {
                    _ = this.aiTextboxManager.CommitContent("", true);
                }else
                {
                    // need to change what's visible based on whether the AI textbox has anything in it still
                    this.ShowHideAiIfPermitted(this.aiTextboxManager.HasContent());
                }
            });
        }

        public void SetMemory(string memory)
        {
            this.Dispatcher.Invoke(() =>
            {
                this.currentMemory = memory;

                // set preview content but don't set memory
                _ = this.activeTextboxManagerRef.CommitContent(this.currentMemory, false);
            });
        }

        public void SetVisibility(bool isVisible)
        {
            if (isVisible)
            {
                this.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        this.UpdatePromptDropdownItems();
                        this.UpdateDropdownIndex();
                        this.Show();
                        this.Activate();
                    }
                    catch (System.InvalidOperationException)
                    {
                        // Ignore this error- it happens when you force quit while this is happening
                    }
                });
            }
            else
            {
                this.Dispatcher.Invoke(() =>
                {
                    this.Hide();
                });
            }
        }

        /// <summary>
        /// isFinished=false locks the preview box and the send, clear and history buttons while
        /// recognition is running; isRecognizing also stops the text-changed handlers from moving
        /// the caret.
        /// </summary>
        public void SetFinished(bool isFinished)
        {
            this.Dispatcher.Invoke(() =>
            {
                if (isFinished)
                {
                    this.isRecognizing = false;
                    this.canSend = true;
                    this.SendButton.IsEnabled = true;
                    this.SendButton.ToolTip = null;
                    this.PreviewTextBox.IsReadOnly = false;
                    this.ToggleAiFeaturesIfPermitted();
                    this.PromptLabel.Content = PROMPT_LABEL;
                    this.ClearButton.IsEnabled = true;
                    this.ClearButton.ToolTip = null;
                    this.HistoryButton.IsEnabled = true;
                    this.HistoryButton.ToolTip = null;
                }
                else
                {
                    this.isRecognizing = true;
                    this.canSend = false;
                    this.SendButton.IsEnabled = false;
                    this.PreviewTextBox.IsReadOnly = true;
                    this.SendButton.ToolTip = PROCESSING_TOOLTIP;
                    this.ToggleAiFeaturesIfPermitted(false, PROCESSING_TOOLTIP);
                    this.PromptLabel.Content = PROCESSING_LABEL;
                    this.ClearButton.IsEnabled = false;
                    this.ClearButton.ToolTip = PROCESSING_TOOLTIP;
                    this.HistoryButton.IsEnabled = false;
                    this.HistoryButton.ToolTip = PROCESSING_TOOLTIP;
                }
                this.ShowHideAiIfPermitted(this.aiTextboxManager.HasContent());
            });
        }

        /// <summary>
        /// Without AI permission every AI control is disabled with the payment tooltip, whatever
        /// turnOn is; with permission, turnOn sets them all at once.
        /// </summary>
        private void ToggleAiFeaturesIfPermitted(bool turnOn = true, string? permittedTooltip = null)
        {
            this.Dispatcher.Invoke(() =>
            {
                if (uiRef.HasAiPermission())
                {
                    this.AiButton.IsEnabled = turnOn;
                    this.PromptButton.IsEnabled = turnOn;
                    this.PromptSelectionDropdown.IsEnabled = turnOn;
                    this.AiButton.ToolTip = permittedTooltip;
                    this.PromptSelectionDropdown.ToolTip = null;
                    this.AiSendButton.IsEnabled = turnOn;
                    this.AiSendButton.ToolTip = permittedTooltip;
                }
                else
                {
                    this.AiButton.IsEnabled = false;
                    this.PromptButton.IsEnabled = false;
                    this.PromptSelectionDropdown.IsEnabled = false;
                    this.AiButton.ToolTip = REQUIRES_PAYMENT;
                    this.PromptSelectionDropdown.ToolTip = REQUIRES_PAYMENT;
                    this.AiSendButton.IsEnabled = false;
                    this.AiSendButton.ToolTip = REQUIRES_PAYMENT;
                }
            });
        }

        private void ShowHideAiIfPermitted(bool isShow)
        {
            this.Dispatcher.Invoke(() =>
            {
                this.AiOutputLabel.Visibility = Visibility.Hidden;
                if (this.uiRef.HasAiPermission() && isShow)
                {
                    this.Height = FULL_HEIGHT;
                    this.AiOutputLabel.Visibility = Visibility.Visible;
                    this.AiOutputTextBox.IsEnabled = true;
                    // While recognition is still running, the AI result is shown but cannot be
                    // sent.
                    this.AiSendButton.IsEnabled = !this.isRecognizing;
                    this.AiSendButton.ToolTip = this.isRecognizing ? PROCESSING_TOOLTIP : null;
                }
                else
                {
                    this.Height = NORMAL_HEIGHT;
                    this.AiOutputLabel.Visibility = Visibility.Hidden;
                    this.AiOutputTextBox.IsEnabled = false;
                    this.AiSendButton.IsEnabled = false;
                }
            });
        }

        /// <summary>
        /// History is written before the text is typed into the target app, and only when the user
        /// setting allows it.
        /// </summary>
        private void SendInterior(string toSend)
        {
            // Add to history
            if (this.uiRef.userSettings.isSaveHistory)
            {
                PathHelper.AddToHistoryData(this.uiRef.connectedDeviceUuid, toSend);
            }

            // isPasting is set here and is never reset anywhere in this class.
            this.Dispatcher.Invoke(() =>
            {
                // animate the rainbow border
                this.isPasting = true;
                var targetRect = this.uiRef.injectorRef.GetTargetRect();


                this.uiRef.rainbowAnimRef.PlayShrink(targetRect.Left,
                    targetRect.Right, targetRect.Top, targetRect.Bottom, RainbowBorderAnimation.Palette.Rainbow);


                // enter the words
                ActionHandler.KeyboardEntry(toSend);

                // finalize
                _ = this.previewTextboxManager.CommitContent("", true);
                _ = this.aiTextboxManager.CommitContent("", true);
                // Both boxes are emptied and focus goes back to the preview box, so the next
                // session starts on the preview box at normal height.
                this.ShowHideAiIfPermitted(false);
                SetActiveTextboxManager(ref previewTextboxManager);
                this.Hide();
            });
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            this.SendButton_ClickInterior();
        }

        // For access to this clicking via subscribing to a websocket message
        public void SendButton_ClickInterior()
        {
            // This can be reached from outside the button, so canSend is checked here as well as
            // through the button's IsEnabled.
            if (!this.canSend)
            {
                this.Dispatcher.Invoke(() =>
                {
                    MessageHelper.ShowWarning(this, PROCESSING_TOOLTIP, "");
                });
            }
            else
            {
                this.SendInterior(this.prePromptMemory);
            }
        }

        private void AiButton_Click(object sender, RoutedEventArgs e)
        {
            this.AiButton_ClickInterior();
        }

        // For access to this clicking via subscribing to a websocket message
        public async void AiButton_ClickInterior()
        {
            // Dispatcher.Invoke returns the async lambda's Task, and that Task is awaited, so the
            // rest of the method runs back on the UI thread after the request.
            await this.Dispatcher.Invoke(async () =>
            {
                if (this.uiRef == null)
                {
                    throw new InvalidOperationException();
                }
                if (this.PromptSelectionDropdown.SelectedIndex < 0)
                {
                    MessageHelper.ShowWarning(this, "プロンプトを選択してください。", WINDOW_TITLE);
                    return;
                }
                if (this.promptList == null)
                {
                    MessageHelper.ShowWarning(this, "ただいま AI を呼び出せない", WINDOW_TITLE);
                    return;
                }
                // So the main keyboard doesn't press this one's button accidentally
                var focusedWindow = Keyboard.FocusedElement;
                // The focused element's type name is checked so the synthetic unclick is sent only
                // when focus is inside this window.
                if (focusedWindow != null && focusedWindow.ToString()!.Contains("VoicePreview"))
                {
                    ActionHandler.LeftUnclick();
                }

                this.isSendingToAi = true;

                // A selected index past the end of the list falls back to entry 0; this still
                // throws if the loaded prompt list is empty.
                var prompt = this.PromptSelectionDropdown.SelectedIndex >= 0 && this.PromptSelectionDropdown.SelectedIndex < this.promptList.Count
                    ? this.promptList[this.PromptSelectionDropdown.SelectedIndex].prompt
                    : // Something went wrong
                    this.promptList[0].prompt; // default to the first entry which is defaultPrompt


                var responseText = "";
                Mouse.OverrideCursor = Cursors.Wait;
                this.ShowHideAiIfPermitted(false);


                // too difficult to keep track of this, so its gonna animate all eternity.. should be ok since the loading time will be relatively short?
                this.uiRef.rainbowAnimRef.SpinForever(this, RainbowBorderAnimation.Palette.Rainbow);


                // The request runs on a worker thread so the dispatcher keeps pumping and the spin
                // animation and wait cursor keep updating.
                await Task.Run(() =>
                {
                    responseText = AiHelper.ExecutePrompt(this.prePromptMemory, prompt);
                });



                this.uiRef.rainbowAnimRef.StopSpin();

                Mouse.OverrideCursor = null;
                this.isSendingToAi = false;

                // An empty response is treated as a connection failure; the AI box stays hidden
                // and the preview text is left as it was.
                if (responseText.Length == 0)
                {
                    MessageHelper.ShowNonblockingError(this, "サーバーに接続できませんでした。", WINDOW_TITLE);
                    return;
                }
                _ = this.aiTextboxManager.CommitContent(responseText, false);
                this.ShowHideAiIfPermitted(true);
            });
        }

        private void PromptSelectionDropdown_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectionChanged also fires while ItemsSource is being swapped on hidden refreshes,
            // and those changes must not overwrite the saved default index.
            if (this.Visibility != Visibility.Visible)
            {
                return;
            }
            this.uiRef.userSettings.defaultPromptIndex = this.PromptSelectionDropdown.SelectedIndex;
            PathHelper.StoreUserSettings(this.uiRef.connectedDeviceUuid, this.uiRef.userSettings);
        }

        private void AiSendButton_Click(object sender, RoutedEventArgs e)
        {
            this.SendInterior(this.AiOutputTextBox.Text);
        }

        private void AiOutputTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (!isRecognizing)
            {
                this.SetActiveTextboxManager(ref this.aiTextboxManager);
                this.activeTextboxManagerRef.UpdateCaret(true);

                // Intentionally set this as both the temporary and permanent memory, since there's no difference and this is where we want to commit the data from
                // in fact, this "text-changed" event can't be triggered when the AI inserts the textbox becasue its obviously readonly

                _ = this.activeTextboxManagerRef.CommitContent("", false); // just erase the preview
            }
            // AI send is enabled only while the AI box holds text, whether that text was typed or
            // filled in by a request, and never while recognition is running.
            this.AiSendButton.IsEnabled = !isRecognizing && AiOutputTextBox.Text.Length > 0;
        }

        private void AiOutputTextBox_SelectionChanged(object sender, RoutedEventArgs e)
        {
            this.SetActiveTextboxManager(ref this.aiTextboxManager);
            this.activeTextboxManagerRef.UpdateCaret(this.isRecognizing);
        }

        private void PreviewTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (!this.isRecognizing)
            {
                this.SetActiveTextboxManager(ref this.previewTextboxManager);
                this.activeTextboxManagerRef.UpdateCaret(true);

                // Intentionally set this as both the temporary and permanent memory, since there's no difference and this is where we want to commit the data from
                // in fact, this "text-changed" event can't be triggered when the AI inserts the textbox becasue its obviously readonly

                _ = this.activeTextboxManagerRef.CommitContent("", false); // just erase the preview
            }
            // Every edit to the preview box, typed or recognized, becomes the text that gets sent
            // and used for prompts.
            this.prePromptMemory = this.PreviewTextBox.Text;
        }

        private void PreviewTextBox_SelectionChanged(object sender, RoutedEventArgs e)
        {
            this.SetActiveTextboxManager(ref this.previewTextboxManager);
            this.activeTextboxManagerRef.UpdateCaret(this.isRecognizing);
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            this.ClearMemory(true);
        }

        private void PromptButton_Click(object sender, RoutedEventArgs e)
        {
            this.uiRef.aiRef.SetVisibility(true);
        }

        private void HistoryButton_Clicked(object sender, RoutedEventArgs e)
        {
            this.uiRef.historyRef.SetVisibility(true);
        }
    }
}
