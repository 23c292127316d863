/*
 * A ToolTip that holds a list of TUpdater objects and runs each one's Update every time it opens,
 * so its content is refreshed when shown rather than through a language-change subscription. It
 * shares the ColorScheme dependency property from UISettingsDP and turns on layout rounding.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using static ElnoNex.UI.TExtension;

namespace ElnoNex.UI
{
    [SuppressMessage("Style", "IDE1006:命名スタイル", Justification = "<保留中>")]
    public class UIToolTip : ToolTip, IHaveTUpdaterList
    {
        /// <summary>
        /// AddOwner makes this type an owner of the existing UISettingsDP property instead of
        /// registering a new one.
        /// </summary>
        public static readonly DependencyProperty ColorScheme_Property  = UISettingsDP.ColorScheme_Property .AddOwner(typeof(UIToolTip));

        protected bool                   isClosing_        = false;
         
        static UIToolTip()
        {
        }

        protected List<TUpdater>         tUpdaterList_     = new ();

        public UIToolTip()
        {
            UseLayoutRounding = true;
        }

        public void AddToTUpdaterList(TUpdater tUpdater)
        {
            // Null updaters are ignored; adding the same updater twice makes it run twice.
            if (tUpdater != null) { tUpdaterList_.Add(tUpdater); }
        }

        public void RemoveFromTUpdaterList(TUpdater tUpdater)
        {
            // List.Remove drops only the first matching entry.
            if (tUpdater != null) { tUpdaterList_.Remove(tUpdater); }
        }

        protected override void OnOpened(RoutedEventArgs e)
        {
            // Updaters run before base.OnOpened raises the Opened event.
            SettingManager_LanguageChanged();
            base.OnOpened(e);
        }

        /// <summary>
        /// In this class it is called only from OnOpened.
        /// </summary>
        protected virtual void SettingManager_LanguageChanged()
        {
            foreach (TUpdater tUpdater in tUpdaterList_)
            {
                tUpdater?.Update();
            }
        }

        public virtual UIWindowType WindowType { get; }

        #region Properties
        [Description("ColorScheme used by my elements of the tool tip")]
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
    }
}
