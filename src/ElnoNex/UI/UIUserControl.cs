/*
 * A UserControl that refreshes its registered TUpdater objects whenever SettingManager raises
 * Language_Changed, then calls the overridable SettingManager_LanguageChanged hook. On its first
 * Loaded it finds its host window. When that window closes, it leaves the static event, clears the
 * updater list and calls the overridable Window_Closed hook. Without that step, the static event
 * would keep the control reachable.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using static ElnoNex.UI.TExtension;

namespace ElnoNex.UI
{
    [SuppressMessage("Style", "IDE1006:命名スタイル", Justification = "<保留中>")]
    public class UIUserControl : UserControl, IHaveTUpdaterList
    {
        public static readonly DependencyProperty ColorScheme_Property  = UISettingsDP.ColorScheme_Property .AddOwner(typeof(UIUserControl));

        private     Window?                       window_;

        static UIUserControl()
        {
        }

        protected List<TUpdater>                  tUpdaterList_     = new ();

        public UIUserControl()
        {
            // Only Window__Closed removes this subscription, so a control that is never put into a
            // Window stays subscribed.
            SettingManager.Language_Changed += SettingManager_LanguageChangedBase;
            Loaded                          += UIUserControl_Loaded;
        }

        public void AddToTUpdaterList(TUpdater tUpdater)
        {
            if(tUpdater != null){ tUpdaterList_.Add(tUpdater); }
        }

        public void RemoveFromTUpdaterList(TUpdater tUpdater)
        {
            if (tUpdater != null) { tUpdaterList_.Remove(tUpdater); }
        }

        #region Properties
        [Description("ColorScheme used by my elements of the UserControl")]
        [Category("ColorScheme")]
        public UIColorScheme ColorScheme
        {
            get 
            { 
                return (UIColorScheme)GetValue(ColorScheme_Property); 
            }
            set 
            { 
                SetValue(ColorScheme_Property, value); 
            }
        }
        #endregion Properties

        private void UIUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The handler unsubscribes itself, so a later Loaded, for example after the control is
            // re-parented, does not attach Closed a second time.
            Loaded -= UIUserControl_Loaded;

            // GetWindow returns null when the control is not inside a Window; then no cleanup is
            // ever hooked up.
            window_ = Window.GetWindow(this);

            if (window_ != null)
            {
                window_.Closed += Window__Closed;
            }
        }

        private void Window__Closed(object? sender, EventArgs e)
        {
            if (window_ != null)
            {
                window_.Closed -= Window__Closed;
            }

            SettingManager.Language_Changed -= SettingManager_LanguageChangedBase;
            tUpdaterList_.Clear();

            Window_Closed();
        }

        /// <summary>
        /// Base updaters always run before the derived hook.
        /// </summary>
        private void SettingManager_LanguageChangedBase()
        {
            foreach (TUpdater tUpdater in tUpdaterList_)
            {
                tUpdater?.Update();
            }

            SettingManager_LanguageChanged();
        }

        protected virtual void SettingManager_LanguageChanged() { }

        protected virtual void Window_Closed() 
        {
        }
    }
}
