using System;
using System.Collections.Generic;
using System.Windows;

namespace ElnoNex.UI
{
    /// <summary>
    /// UIWindow is a Windows.Window extension with the UI settings dependency properties, my UI style.
    /// </summary>
    public class UIWindow : Window, IHaveTUpdaterList
    {
        /// <summary>
        /// ColorScheme DependencyProperty
        /// </summary>
        public static readonly DependencyProperty ColorScheme_Property = UISettingsDP.ColorScheme_Property.AddOwner(typeof(UIWindow));
        /// <summary>
        /// Dimensions DependencyProperty
        /// </summary>
        public static readonly DependencyProperty Dimensions_Property = UISettingsDP.Dimensions_Property.AddOwner(typeof(UIWindow));
        /// <summary>
        /// Settings DependencyProperty
        /// </summary>
        public static readonly DependencyProperty Settings_Property = UISettingsDP.Settings_Property.AddOwner(typeof(UIWindow));

        #region specific variables

        /// <summary>
        /// Title.
        /// </summary>
        protected UTILS.EnJpText title_;

        /// <summary>
        /// Is closing.
        /// </summary>
        protected bool isClosing_;

        #endregion specific variables

        #region TUpdaterList

        /// <summary>
        /// List for storing Resource update interface. <see cref="IHaveTUpdaterList.TUpdaterList"/>
        /// </summary>
        protected List<TExtension.TUpdater> tUpdaterList_ = new List<TExtension.TUpdater>();

        #endregion TUpdaterList

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="UIWindow"/> class.
        /// </summary>
        public UIWindow()
        {
            Icon = App.appicon_;

            // SettingManager.Language_Changed is static, so this subscription keeps the window
            // reachable until OnClosed removes it.
            SettingManager.Language_Changed += new SettingManager.ValueChanged(SettingManager_LanguageChanged);
        }

        #endregion Constructor


        #region Implementation of IHaveTUpdaterList

        /// <summary>
        ///  Adds a Resource item to resource update list. <see cref="IHaveTUpdaterList.AddToTUpdaterList(TExtension.TUpdater)"/>
        /// </summary>
        public void AddToTUpdaterList(TExtension.TUpdater tUpdater)
        {
            if (tUpdater != null)
            {
                // Duplicates are not checked, so the same updater added twice is updated twice per
                // language change.
                tUpdaterList_.Add(tUpdater);
            }
        }

        /// <summary>
        /// Removes the Resource item from resource update list. <see cref="IHaveTUpdaterList.RemoveFromTUpdaterList(TExtension.TUpdater)"/>
        /// </summary>
        public void RemoveFromTUpdaterList(TExtension.TUpdater tUpdater)
        {
            if (tUpdater != null)
            {
                // List.Remove drops only the first matching entry and does nothing if the updater
                // is absent.
                tUpdaterList_.Remove(tUpdater);
            }
        }

        #endregion Implementation of IHaveTUpdaterList


        /// <summary>
        /// The window is closed.
        /// </summary>
        public bool IsClosed
        {
            get;
            protected set;
        }

        /// <summary>
        /// The window is modal.
        /// </summary>
        public bool IsModal
        {
            get
            {
                // This reports whether the dispatcher thread is in a modal state, not whether this
                // particular window was shown with ShowDialog.
                return System.Windows.Interop.ComponentDispatcher.IsThreadModal;
            }
        }

        /// <summary>
        /// The window type which is used for reed and store the window settings.
        /// Each window such as ListWindow or LadderEditWindow should return the defferent window type.
        /// </summary>
        public virtual UIWindowType WindowType
        {
            // There is no setter; derived windows override this so that each window type stores
            // its settings separately.
            get;
        }


        #region Implementation of IUISettingsDependencyProperty

        /// <summary>
        /// ColorScheme.
        /// <see cref="IUISettingsDependencyProperty.ColorScheme"/>
        /// </summary>
        [System.ComponentModel.Description("ColorScheme used by my elements of the window")]
        [System.ComponentModel.Category("ColorScheme")]
        public UIColorScheme ColorScheme
        {
            get { return (UIColorScheme)GetValue(ColorScheme_Property); }
            set { SetValue(ColorScheme_Property, value); }
        }

        /// <summary>
        /// Dimensions.
        /// <see cref="IUISettingsDependencyProperty.Dimensions"/>
        /// </summary>
        [System.ComponentModel.Description("Side and counted dimensions of blocks, rungs and so on.")]
        [System.ComponentModel.Category("Layout")]
        public UILDimensions Dimensions
        {
            get { return (UILDimensions)GetValue(Dimensions_Property); }
            set { SetValue(Dimensions_Property, value); }
        }

        /// <summary>
        /// UI Settings.
        /// <see cref="IUISettingsDependencyProperty.Settings"/>
        /// </summary>
        [System.ComponentModel.Description("UI settings of the ladder and so on")]
        [System.ComponentModel.Category("Settings")]
        public UILSettings Settings
        {
            get { return (UILSettings)GetValue(Settings_Property); }
            set { SetValue(Settings_Property, value); }
        }

        #endregion Implementation of IUISettingsDependencyProperty

        #region position check, position and size setting method

        /// <summary>
        /// Checks the whether the window is in visible area, and move to the visible area if not.
        /// </summary>
        public void CheckAndMoveIfNotInVisibleArea()
        {
            System.Windows.Rect dr = UTILS.Utils.VirtualScreenRect_;

            // The bottom and right edges are clamped before the top and left, so a window larger
            // than the screen ends up aligned to the top-left. For example, with a screen top of 0
            // and height 1080, a 1200-high window is first moved to Top -120 and then to Top 0.
            if (this.Top + this.Height >= dr.Height + dr.Top)
            {
                this.Top = dr.Bottom - this.Height;
            }
            if (this.Top < dr.Top)
            {
                this.Top = dr.Top;
            }
            if (this.Left + this.Width >= dr.Width + dr.Left)
            {
                this.Left = dr.Right - this.Width;
            }
            if (this.Left < dr.Left)
            {
                this.Left = dr.Left;
            }
        }

        /// <summary>
        /// Sets the window position & size.
        /// </summary>
        /// <param name="wps">WindowPositionAndSize object. It may be null.</param>
        /// <param name="odCheckIfInVisibleArea">Check whether the window is in visible area, and move to the visible area if not.</param>
        public void SetWindowPositionAndSize(WindowPositionAndSize wps, bool odCheckIfInVisibleArea)
        {
            if (wps == null)
            {
                // With no stored values, the current position is kept and only brought on screen
                // when requested.
                if (odCheckIfInVisibleArea)
                {
                    CheckAndMoveIfNotInVisibleArea();
                }
            }
            else
            {
                // Setting values may be affected by MinWidth or MinHeight.
                this.Top = wps.X;
                this.Left = wps.Y;
                this.Width = wps.Width;
                this.Height = wps.Height;

                // The check runs after all four values are applied, so it uses the size as limited
                // by MinWidth and MinHeight.
                if (odCheckIfInVisibleArea)
                {
                    CheckAndMoveIfNotInVisibleArea();
                }

                // Call later because a maximized window is not restored perfectly by values of WindowPositionAndSize for Normal.
                Application.Current.Dispatcher.BeginInvoke(
                    (Action)delegate ()
                    {
                        this.WindowState = wps.IsMaximized ? WindowState.Maximized : WindowState.Normal;
                    });
            }
        }

        /// <summary>
        /// Gets the WindowPositionAndSize.
        /// </summary>
        public WindowPositionAndSize GetWindowPositionAndSize()
        {
            return new WindowPositionAndSize(this.Top, this.Left, this.Width, this.Height, this.WindowState == WindowState.Maximized);
        }

        #endregion position check, position and size setting method

        #region override method

        /// <summary>
        /// closing event
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);

            // This is read after the base call so that a cancel set by any Closing handler is
            // taken into account.
            isClosing_ = !e.Cancel;
        }

        /// <summary>
        /// closed event
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            IsClosed = true;

            // update释放
            tUpdaterList_.Clear();

            // 释放语言改变事件
            SettingManager.Language_Changed -= new SettingManager.ValueChanged(SettingManager_LanguageChanged);

            base.OnClosed(e);
        }

        /// <summary>
        /// activated event
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);

            // Setting Topmost on and straight back off raises the window above other windows on
            // activation without leaving it pinned on top.
            Topmost = true;
            Topmost = false;
        }

        #endregion override method

        #region EventHandller method

        /// <summary>
        /// Called when [language changed].
        /// </summary>
        protected virtual void SettingManager_LanguageChanged()
        {
            // Updaters are refreshed before the title, and null entries are skipped.
            foreach (TExtension.TUpdater t in tUpdaterList_)
            {
                t?.Update();
            }

            Title = title_.Text;
        }

        #endregion EventHandller method
    }
}
