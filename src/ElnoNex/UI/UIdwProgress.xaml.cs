/*
 * Shows a title, message and percentage for a long operation and runs a caller-supplied action
 * when Cancel is executed, then closes. The message and value setters store the new value at once
 * and queue the control update on the UI thread, so any thread can report progress.
 */
using System;
using System.Windows.Input;
using UTILS;

namespace ElnoNex.UI
{
    //  UI dock window - 進捗 (modal progress box with Cancel; file manager of the PLC, printing)
    public partial class UIdwProgress : UIWindow
    {
        //  コンストラクタ
        //  cancel: Cancel ボタンで呼ばれる処理
        public UIdwProgress(Action cancel, EnJpText title)
        {
            InitializeComponent();  //  ビューの初期化

            // cancel may be null; Cancel then only closes the window.
            cancel_ = cancel;

            //  ウインドウタイトル
            title_ = title;
            Title = title_.Text;

            // Goes through the setter, so the bar and text start at 0%.
            ProgressValue = 0;

            //  コマンドバインドとハンドル
            CommandBindings.Add(new CommandBinding(
                InternalCommands.CommandCancel,
                this.CommandCancel_Executed,
                (s, ce) => ce.CanExecute = true));
        }

        //  ウインドウタイプ
        public override UIWindowType WindowType { get { return UIWindowType.PROGRESS; } }

        //  タイトル
        public EnJpText getEnJpTitle() { return title_; }

        //  メッセージ (どのスレッドからも設定できる)
        public string ProgressMessage
        {
            get { return progressMessage_; }
            set
            {
                progressMessage_ = value;
                // The value is captured for the queued update; the getter returns the latest value
                // even before the UI has caught up.
                Dispatcher.BeginInvoke(new Action(() => tbMessage.Text = value));
            }
        }

        //  進捗 0～100 % (どのスレッドからも設定できる)
        public double ProgressValue
        {
            get { return progressValue_; }
            set
            {
                progressValue_ = value;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    pbStatus.Value = value;
                    // The text is taken from the bar's own value; for example 42.6 shows as "43%".
                    tbPercent.Text = string.Format("{0:0}%", pbStatus.Value);
                }));
            }
        }

        //  キャンセル
        private void CommandCancel_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The cancel action runs before the window closes, on the UI thread.
            cancel_?.Invoke();
            Close();
        }

        private readonly Action cancel_;
        private string progressMessage_;
        private double progressValue_;
    }
}
