/*
 * Provides a XAML markup extension that yields the English or the Japanese string, chosen from
 * SettingManager.ActiveLanguage_ when ProvideValue runs. For a dependency-object target with
 * updating enabled, it also registers a TUpdater with the nearest IHaveTUpdaterList: first the
 * containing UIWindow, otherwise the first match found by walking the logical and then the visual
 * tree. TUpdater.Update writes the EnJpText text back into the recorded target property. Dispose
 * removes that registration.
 */
using System;

using System.Windows.Markup;
using UTILS;
using System.Windows;
using System.Windows.Media;
using System.Runtime.CompilerServices;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Reflection;


namespace ElnoNex.UI
{
    public class TExtension : MarkupExtension, IDisposable
    {
        // <Class Definition>
        public class TUpdater
        {
            private object targetObject_    = null;     // object模倣にnullは【不可】
            private object targetProperty_  = null;     // DependencyProperty or PropertyInfo
            private EnJpText enjpText_;

            public TUpdater(object targetObject, object targetProperty, EnJpText enjpText)
            {
                targetObject_   = targetObject;
                targetProperty_ = targetProperty;
                enjpText_       = enjpText;
            }

            /// <summary>
            /// For a DependencyObject with a DependencyProperty, this writes through SetValue,
            /// using a blocking Dispatcher.Invoke when called off the object's thread. For a
            /// PropertyInfo, it writes by reflection. Any other combination leaves the target
            /// unchanged.
            /// </summary>
            public void Update()
            {
                if (targetObject_ == null)
                {
                    return;
                }
                
                // まずは Dependency Object かを判定
                DependencyObject dpObj     = targetObject_ as DependencyObject;
                DependencyProperty dpProperty  = targetProperty_ as DependencyProperty;
                if (dpObj != null && dpProperty != null)
                {
                    // アクセス権があるスレッドでの呼出し
                    if (dpObj.CheckAccess())
                    {
                        dpObj.SetValue(dpProperty, enjpText_.Text);
                        return;
                    }

                    // 別スレッドからの呼出し要求
                    dpObj.Dispatcher.Invoke(() => dpObj.SetValue(dpProperty, enjpText_.Text));
                    return;
                }

                // 通常の Object から呼び出された場合
                PropertyInfo pInfo = targetProperty_ as PropertyInfo;
                pInfo?.SetValue(targetObject_, enjpText_.Text, null);
            }
        }
        // </Class Definition>

        // <MarkupExtension>
        public bool IsEnableUpdater { get; set; }   = true;     // CIを考慮して、文字列の更新処理自体をボックス化（プロパティで操作できるようにしておく）

        public TExtension()
        {
        }
        public TExtension(string textENJP)
        {
            // A null or empty argument leaves EN and JP null; otherwise both are taken from an
            // EnJpText built from the argument.
            if (string.IsNullOrEmpty(textENJP))
            {
                return;
            }

            EnJpText textProcess = new EnJpText(textENJP);

            EN  = textProcess.EN;
            JP  = textProcess.JP;
        }

        // イベントハンドラにアタッチするときはDispose()を呼んだ方がいい
        protected virtual void Dispose(bool disposing)
        {
            if(!disposed)
            {
                if(disposing)
                {
                    // Unregistering drops the list's reference to the updater. disposed is set
                    // even on a non-disposing call, and after that ProvideValue returns null.
                    haveUpdaterListObject_?.RemoveFromTUpdaterList(updater_);
            
                    haveUpdaterListObject_  = null;
                    updater_                = null;
                }
                disposed    = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }
        // </MarkupExtension>

        // <Public Properties>
        public string EN { get; set; }
        public string JP { get; set; }
        // </Public Properties>

        // <Override>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if(disposed)
            {
                return null;
            }

            var service = serviceProvider?.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
            var target = service?.TargetObject as DependencyObject;

            // Returning the extension itself is the usual way for a markup extension to wait until
            // it is applied to a real target; no updater is created in that case.
            if (target == null)
            {
                return this;
            }

            UIWindow window = Window.GetWindow(target) as UIWindow;
            // Only one updater is created per extension instance. If the same instance is provided
            // to several targets, only the first that finds an IHaveTUpdaterList is registered.
            if (IsEnableUpdater && updater_ == null)
            {
                // 親ウィンドウの UIWindow に登録する
                // ウィンドウに登録していないなら親方向に ITUpdaterList を探す
                haveUpdaterListObject_ = ((IHaveTUpdaterList)window) ?? FindParentWithUpdaterList(target);

                // 親の ITUpdaterList を取得できたら、それに Updater を登録する。
                if (haveUpdaterListObject_ != null)
                {
                    // The target object and property are stored as given, so Update can write
                    // either a dependency property or a CLR property.
                    updater_ = new TUpdater(
                                service.TargetObject, 
                                service.TargetProperty,
                                new EnJpText(EN, JP));

                    haveUpdaterListObject_?.AddToTUpdaterList(updater_);
                }
            }

            // Any language other than Japanese yields EN, which is null if it was never set.
            return (SettingManager.ActiveLanguage_ != Language.Japanese) ? EN : JP;
        }
        // </Override>

        // <Private Methods>
        public static IHaveTUpdaterList FindParentWithUpdaterList(DependencyObject startObj)
        {
            // LogicalTreeで拾う
            for (DependencyObject dpObj = startObj; dpObj != null; dpObj = LogicalTreeHelper.GetParent(dpObj))
            {
                // ITUpdaterList持っている？
                IHaveTUpdaterList ret = dpObj as IHaveTUpdaterList;
                if (ret != null)
                {
                    return ret;
                }
            }


            // なければ、VisualTreeで拾う
            for (DependencyObject dpObj = startObj as Visual; dpObj != null; dpObj = VisualTreeHelper.GetParent(dpObj))
            {
                // ITUpdaterList持っている？
                IHaveTUpdaterList ret = dpObj as IHaveTUpdaterList;
                if (ret != null)
                {
                    return ret;
                }
            }

            // Both walks start at startObj itself. The visual walk runs only when startObj is a
            // Visual, and null is returned when neither tree yields an IHaveTUpdaterList.
            return null;
        }
        // </Private Methods>

        // <Private Params>
        private bool disposed = false;

        /// <summary>
        /// These two fields record the registration so Dispose can undo it.
        /// </summary>
        private IHaveTUpdaterList haveUpdaterListObject_ = null;
        private TUpdater updater_ = null;
        // </Private Params>
    }
}
