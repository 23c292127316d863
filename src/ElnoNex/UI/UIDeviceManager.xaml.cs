/*
 * Shows the device manager panel: a list of detected devices, details of the selected device,
 * Rx/Tx activity arrows and a filterable log list. The constructor binds the lists to
 * DeviceManager's static data and subscribes to its events. The handlers queue their UI work on
 * the dispatcher so that the list selection and dpMain's DataContext follow
 * DeviceManager.SelectedDevice. Selecting in the list writes the device back to the manager, and
 * that write comes back to this control as a property change. Window_Closed removes the static
 * subscriptions; activateFilter rebuilds the log filter and sort whenever the toggles, the logs or
 * the language change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using UTILS;

namespace ElnoNex.UI
{
    /// <summary>
    /// Interaction logic for UIDeviceManager.xaml
    /// </summary>
    public partial class UIDeviceManager : UIUserControl
    {
        /// <summary>
        /// Built once per arrow by InitStroryboardOpacity; each Rx or Tx event restarts the same
        /// storyboard, so every transfer replays a single flash.
        /// </summary>
        private Storyboard sbRxOpacity_;
        private Storyboard sbTxOpacity_;

        public UIDeviceManager()
        {
            InitializeComponent();

            // バインディング設定
            lvDetectedDevices.ItemsSource = DeviceManager.GetDeviceData();
            // This runs before Loaded, so the SelectionChanged it raises is kept out of
            // DeviceManager by the IsLoaded check in lvDetectedDevices_SelectionChanged.
            lvDetectedDevices.SelectedItem = DeviceManager.SelectedDevice;
            
            // These are static events, so they hold this control until Window_Closed removes the
            // handlers again.
            DeviceManager.DeviceList_Updated += DeviceManager_DeviceList_Updated;
            DeviceManager.StaticPropertyChanged += DeviceManager_StaticPropertyChanged;
            sbRxOpacity_ = InitStroryboardOpacity(arrowRx);
            sbTxOpacity_ = InitStroryboardOpacity(arrowTx);

            DeviceManager.dataRx += DeviceManager_dataRx;
            DeviceManager.dataTx += DeviceManager_dataTx;
            
            lvLogs.DataContext = DeviceManager.Logs;
            // Lets the logs collection change while DeviceManager.Padlock is held on another
            // thread; WPF takes the same lock when it reads the collection.
            BindingOperations.EnableCollectionSynchronization(lvLogs.DataContext as IReadOnlyList<DeviceManagerLog>, DeviceManager.Padlock);

            // ボタンのイベント設定
            CommandBindings.Add(new CommandBinding(DeviceManager.StopTxRxAndDeselect,
                (s, e) =>
                {
                    // Clearing the selection raises StaticPropertyChanged, and that handler clears
                    // the list selection and dpMain.
                    DeviceManager.SelectedDevice = null;
                },
                (s, e) =>
                {
                    // Reset and stop are enabled only while a device is selected.
                    e.CanExecute = DeviceManager.SelectedDevice != null;
                }
            ));

            CommandBindings.Add(new CommandBinding(DeviceManager.DoDeviceReset, 
                DoDeviceReset_Executed, 
                (s, e) =>
                {
                    e.CanExecute = DeviceManager.SelectedDevice != null;
                }
            ));

            CommandBindings.Add(new CommandBinding(DeviceManager.OpenFileManager,
                OpenFileManager_Executed,
                (s, e) =>
                {
                    // A null SelectedDevice counts as false, so the file manager command is
                    // enabled only for a selected device whose IsCB_LPC54606 is true.
                    e.CanExecute = DeviceManager.SelectedDevice?.IsCB_LPC54606 ?? false;
                }
            ));

            // ロード完了後にコールバック設定
            Loaded += UIDeviceManager_Loaded;
        }

        public void OpenDeviceList()
        {
            tgbDeviceList.IsChecked = true;
        }

        public void CloseDeviceList()
        {
            tgbDeviceList.IsChecked = false;
        }

        public void OpenErrorLog()
        {
            // Turning on the error and warning toggles here does not rerun activateFilter; filter_
            // takes them up the next time activateFilter is called.
            tgbLogger.IsChecked = true;

            tgbError.IsChecked = true;
            tgbWarning.IsChecked = true;
        }

        public void CloseErrorLog()
        {
            tgbLogger.IsChecked = false;
        }

        /// <summary>
        /// Removes every handler the constructor added to DeviceManager's static events.
        /// </summary>
        protected override void Window_Closed()
        {
            DeviceManager.DeviceList_Updated -= DeviceManager_DeviceList_Updated;
            DeviceManager.StaticPropertyChanged -= DeviceManager_StaticPropertyChanged;

            DeviceManager.dataRx -= DeviceManager_dataRx;
            DeviceManager.dataTx -= DeviceManager_dataTx;
        }

        protected override void SettingManager_LanguageChanged()
        {
            // リスト表示にバインドされてるItemsSourceに対して、Refreshメソッドを呼出して表示更新を促す
            CollectionViewSource.GetDefaultView(lvDetectedDevices.ItemsSource)?.Refresh();
            // Refreshing both default views makes their items be shown again under the new
            // language; activateFilter then applies the log filter and sort again.
            CollectionViewSource.GetDefaultView(lvLogs.ItemsSource)?.Refresh();

            activateFilter();
        }

        /// <summary>
        /// Removes itself so it runs only once; if the log list has no default view yet,
        /// activateFilter returns without setting a filter.
        /// </summary>
        private void UIDeviceManager_Loaded(object sender, RoutedEventArgs e)
        {
            // ロード完了後にコールバック解義
            Loaded -= UIDeviceManager_Loaded;

            activateFilter();
        }

        /// <summary>
        /// デバイスマネージャのステータス(staticプロパティ値)変更に伴うコールバック
        /// </summary>
        /// <param name="sender">イベントの送信側</param>
        /// <param name="e">イベントのデータ</param>
        private void DeviceManager_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName == nameof(DeviceManager.SelectedDevice))
            {
                // BeginInvoke queues the update on this control's dispatcher thread, whichever
                // thread raised the event.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    lvDetectedDevices.SelectedItem = DeviceManager.SelectedDevice;

                    // 【重要】チェック入替のタイミングが異なると「バインディングのソースが見つからない」系のエラーが出て、動作不正になるので、
                    // まず null を代入して、自身のバインドの値を無効化して、その後値を有効化する。
                    dpMain.DataContext = null;
                    // Setting DataContext to null first drops the old bindings before the new
                    // device is bound.
                    dpMain.DataContext = DeviceManager.SelectedDevice;
                }
                ));
            }
            else if(e.PropertyName == nameof(DeviceManager.Logs))
            {
                // A change to Logs is queued at Background priority, so the log refresh waits
                // behind normal UI work.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    // リスト表示にバインドされてるItemsSourceに対して、Refreshメソッドを呼出して表示更新を促す
                    CollectionViewSource.GetDefaultView(lvLogs.ItemsSource)?.Refresh();
                    activateFilter();
                }
                ));
            }
        }

        /// <summary>
        /// デバイスマネージャのデバイス一覧更新に伴うコールバック
        /// </summary>
        private void DeviceManager_DeviceList_Updated()
        {
            // The device list is fetched again instead of updated in place, so the selection and
            // the details panel are set again right after it.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                lvDetectedDevices.ItemsSource = DeviceManager.GetDeviceData();
                lvDetectedDevices.SelectedItem = DeviceManager.SelectedDevice;

                // 【重要】チェック入替のタイミングが異なると「バインディングのソースが見つからない」系のエラーが出て、動作不正になるので、
                // まず null を代入して、自身のバインドの値を無効化して、その後値を有効化する。
                dpMain.DataContext = null;
                dpMain.DataContext = DeviceManager.SelectedDevice;
            }
            ));
        }

        /// <summary>
        /// デバイスマネージャの受信データ獲得に伴うコールバック
        /// </summary>
        private void DeviceManager_dataRx()
        {
            // The flash is queued only while the arrow is visible, so hidden arrows cause no
            // animation work.
            if (arrowRx.IsVisible)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(sbRxOpacity_.Begin));
            }
        }

        /// <summary>
        /// デバイスマネージャの送信データ獲得に伴うコールバック
        /// </summary>
        private void DeviceManager_dataTx()
        {
            if(arrowTx.IsVisible)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(sbTxOpacity_.Begin));
            }
        }

        /// <summary>
        /// デバイス一覧の選択アイテム変更に伴うコールバック
        /// </summary>
        /// <param name="sender">イベントの送信側</param>
        /// <param name="e">イベントのデータ</param>
        private void lvDetectedDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Before Loaded, selection changes come from setting up the list and are not written
            // to DeviceManager.
            if (IsLoaded)
            {
                DeviceManager.SelectedDevice = lvDetectedDevices.SelectedItem as DeviceData;
            }

            // Sets the list back to the device DeviceManager holds, so the list always shows the
            // manager's selection. For example, the manager's selection replaces the clicked item
            // if the two differ.
            lvDetectedDevices.SelectedItem = DeviceManager.SelectedDevice;

            // 【重要】チェック入替のタイミングが異なると「バインディングのソースが見つからない」系のエラーが出て、動作不正になるので、
            // まず null を代入して、自身のバインドの値を無効化して、その後値を有効化する。
            dpMain.DataContext = null;
            dpMain.DataContext = DeviceManager.SelectedDevice;
        }

        /// <summary>
        /// フィルタボタンが押下されたことに伴うコールバック
        /// </summary>
        /// <param name="sender">イベントの送信側</param>
        /// <param name="e">イベントのデータ</param>
        private void FilterButton_Click(object sender, RoutedEventArgs e)
        {
            activateFilter();
        }

        /// <summary>
        /// リストアイテムのマウス左ボタン押下に伴うコールバック
        /// </summary>
        /// <param name="sender">イベントの送信側</param>
        /// <param name="e">イベントのデータ</param>
        private void DeviceList_ListViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 送られてきたコンテンツからデバイス情報を取得
            var content = (sender as ListViewItem)?.Content as DeviceData;
            // Clicks on items that are not DeviceData are not handled and pass on to the ListView
            // as usual.
            if (content != null)
            {
                DeviceManager.SelectedDevice = content;
                lvDetectedDevices.SelectedItem = DeviceManager.SelectedDevice;

                // Success is logged only if the ListView took content as its selection, which it
                // does only when that item is in its list.
                if (content == lvDetectedDevices.SelectedItem)
                {
                    DeviceManager.LogInfo(content, MSG.DM_USER_SELECTED_DEVICE_SUCCESS.GetEnJpText());
                }
                else
                {
                    DeviceManager.LogInfo(content, MSG.DM_USER_SELECTED_DEVICE_FAIL.GetEnJpText());
                }

                // Marking the click handled keeps the ListView from running its own selection
                // logic on the same click.
                e.Handled = true;
            }
        }

        private void DoDeviceReset_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // These handlers are bound to a single command each; the check guards against any
            // other command that reaches them.
            if (e?.Command == DeviceManager.DoDeviceReset)
            {
                DeviceManager.ResetDevice();
            }
        }

        private void OpenFileManager_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (e?.Command == DeviceManager.OpenFileManager)
            {
                (Application.Current.MainWindow as MainWindow)?.showFileManager();
            }
        }

        /// <summary>
        /// Reads the toggle buttons into filter_ first, because LogFilter reads filter_ for each
        /// item when the view filters.
        /// </summary>
        protected void activateFilter()
        {
            filter_ = GetFilter();

            var cv = (CollectionView)CollectionViewSource.GetDefaultView(lvLogs.ItemsSource);
            if (cv == null)
            {
                return;
            }

            // Setting Filter makes the view filter its items again at once.
            cv.Filter = LogFilter;

            if (cv.CanSort)
            {
                cv.SortDescriptions?.Clear();
                // The view is sorted by LogID, highest first, so the log with the largest ID is at
                // the top.
                cv.SortDescriptions?.Add(new SortDescription(nameof(DeviceManagerLog.LogID), ListSortDirection.Descending));
            }
        }

        private bool LogFilter(object item)
        {
            var log = item as DeviceManagerLog;

            if (log == null)
            {
                return false;
            }

            // HasFlag is true only if every bit of log.Type is set in filter_. For example, with
            // only Error and Warning checked, filter_ is ERROR|WARNING, and an INFO log is hidden.
            return filter_.HasFlag(log.Type);
        }

        private DeviceManagerLog.DeviceManagerLogType GetFilter()
        {
            var filter = DeviceManagerLog.DeviceManagerLogType.NONE;

            // IsChecked is a nullable bool, so a toggle that is unchecked or in the indeterminate
            // state adds no flag.
            if (tgbError.IsChecked == true)
            {
                filter |= DeviceManagerLog.DeviceManagerLogType.ERROR;
            }

            if (tgbWarning.IsChecked == true)
            {
                filter |= DeviceManagerLog.DeviceManagerLogType.WARNING;
            }

            if (tgbInfo.IsChecked == true)
            {
                filter |= DeviceManagerLog.DeviceManagerLogType.INFO;
            }

            return filter;
        }

        /// <summary>
        /// オブジェクトを初期化
        /// </summary>
        static private Storyboard InitStroryboardOpacity(UIElement uie)
        {
            var da_Opacity = new DoubleAnimationUsingKeyFrames();
            // The first key frame sets Opacity to 100 at time zero; the next one fades it linearly
            // to 0 at 200 ms, so one Begin gives one short flash.
            da_Opacity.KeyFrames.Add(new DiscreteDoubleKeyFrame(100, KeyTime.FromTimeSpan(new TimeSpan(0))));
            da_Opacity.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(new TimeSpan(0, 0, 0, 0, 200))));
            da_Opacity.AutoReverse = false;
            da_Opacity.RepeatBehavior = new RepeatBehavior(1.0);
            Storyboard.SetTarget(da_Opacity, uie);
            Storyboard.SetTargetProperty(da_Opacity, new PropertyPath(UIElement.OpacityProperty));

            var sb = new Storyboard();
            sb.RepeatBehavior = new RepeatBehavior(1.0);
            sb.Children.Add(da_Opacity);
            // Freezing is done only if CanFreeze is true; a frozen storyboard can no longer be
            // changed, but Begin can still start it many times.
            if (sb.CanFreeze)
            {
                sb.Freeze();
            }

            return sb;
        }

        /// <summary>
        /// Starts as ALL, but activateFilter replaces it with GetFilter's result before a filter is
        /// set on the view.
        /// </summary>
        private DeviceManagerLog.DeviceManagerLogType filter_ = DeviceManagerLog.DeviceManagerLogType.ALL;
    }
}
