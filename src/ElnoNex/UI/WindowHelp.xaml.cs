using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

using UTILS;

namespace ElnoNex.UI
{
    /// <summary>
    /// Interaction logic for WindowHelp.xaml
    /// </summary>
    public partial class WindowHelp : UIWindow
    {
        /// <summary>
        /// Shortcut sources are set once by the public constructor and read again on every table
        /// rebuild. Null action or ladder sources are skipped.
        /// </summary>
        private Dictionary<KeyShortcut, ActionData> actionShortcuts_ = null;
        private ReadOnlyObservableCollection<CMDWithLadderIns> ladderInsCommands_ = null;
        private CommandBindingCollection commandBindingCollection_ = null;

        /// <summary>
        /// One grid row: Command_ holds the action text and Shortcut_ the key text. Rows with
        /// either one empty are never added.
        /// </summary>
        public class ShortcutInfo
        {
            public string Command_ { get; set; } = null;
            public string Shortcut_ { get; set; } = null;
            
            public ShortcutInfo(string Command = null, string Shortcut = null)
            {
                Command_ = Command;
                Shortcut_ = Shortcut;
            }
        }

        /// <summary>
        /// Sets up everything that does not depend on the shortcut sources. It runs before the
        /// public constructor body, so the shortcut fields are still null here.
        /// </summary>
        private WindowHelp()
        {
            InitializeComponent();

            {
                title_ = new EnJpText("FS Ladder - Help", "FS Ladder - ヘルプ");
                Title = title_.Text;

                // The version digits are fixed: 2.ToString("00") gives "02", so the text reads
                // "... for smartPLC v3.02+ and v3.00+". If the product attribute is missing, the
                // text starts with " for".
                this.tblProduct.Text = string.Format("{0} for smartPLC v{1}.{2}+ and v3.00+", AssemblyProduct_, 3, 2.ToString("00"));
                // Keeps only ASCII letters, digits, space, underscore, hyphen and dot, so
                // characters such as slashes or colons in the build date are dropped.
                this.tblVersion.Text = Utils.RemoveAllExceptMatchedChars($"Version {"2.01"} Build {ElnoNex.Properties.Resources.BuildDate}", (x) =>
                  {
                      return (x >= '0' && x <= '9') || (x >= 'a' && x <= 'z') || (x >= 'A' && x <= 'Z') || x == ' ' || x == '_' || x == '-' || x == '.';
                  });

                this.tblCopyright.Text = AssemblyCopyright_;
                this.tblCompanyName.Text = AssemblyCompany_;

                // The Close command is always executable and simply closes the window.
                var binding = new CommandBinding(InternalCommands.CommandClose, (s, e) => { Close(); }, (s, e) => { e.CanExecute = true; });
                this.CommandBindings.Add(binding);

                // Only Japanese selects the Japanese licence HTML; every other language gets the
                // English one.
                wbLicence.NavigateToString(SettingManager.ActiveLanguage_ == ElnoNex.Language.Japanese ? ElnoNex.Properties.Resources.Licence_HTML_JP : ElnoNex.Properties.Resources.Licence_HTML_EN);
                wbLicence.IsManipulationEnabled = false;
            }
        }

        /// <summary>
        /// After this() has built the fixed content, it stores the sources and fills the table.
        /// </summary>
        public WindowHelp(Dictionary<KeyShortcut, ActionData> actionShortcuts, ReadOnlyObservableCollection<CMDWithLadderIns> ladderInsCommands, CommandBindingCollection commandBindingCollection)
            : this()
        {
            actionShortcuts_ = actionShortcuts;
            ladderInsCommands_ = ladderInsCommands;
            commandBindingCollection_ = commandBindingCollection;

            fillDataGridShortcuts();
        }

        #region Assembly Attribute Accessors

        /// <summary>
        /// Uses the first title attribute if it is non-empty; otherwise it falls back to the
        /// assembly's file name without extension, taken from CodeBase.
        /// </summary>
        public static string AssemblyTitle_
        {
            get
            {
                var attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyTitleAttribute), false);
                if (attributes.Length > 0)
                {
                    var titleAttribute = (System.Reflection.AssemblyTitleAttribute)attributes[0];
                    if (!string.IsNullOrEmpty(titleAttribute.Title))
                    {
                        return titleAttribute.Title;
                    }
                }
                return System.IO.Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
            }
        }

        public static string AssemblyVersion_
        {
            get
            {
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        /// <summary>
        /// This getter and the ones below return "" when the attribute is absent and read only the
        /// first attribute found.
        /// </summary>
        public static string AssemblyDescription_
        {
            get
            {
                var attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyDescriptionAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((System.Reflection.AssemblyDescriptionAttribute)attributes[0]).Description;
            }
        }

        public static string AssemblyProduct_
        {
            get
            {
                var attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyProductAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((System.Reflection.AssemblyProductAttribute)attributes[0]).Product;
            }
        }

        public static string AssemblyCopyright_
        {
            get
            {
                var attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyCopyrightAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((System.Reflection.AssemblyCopyrightAttribute)attributes[0]).Copyright;
            }
        }

        public static string AssemblyCompany_
        {
            get
            {
                var attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyCompanyAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((System.Reflection.AssemblyCompanyAttribute)attributes[0]).Company;
            }
        }
        #endregion

        #region Overridden properties
        public override UIWindowType WindowType => UIWindowType.HELP;
        #endregion

        #region EventHandler
        /// <summary>
        /// DialogResult is set only for a modal window, because WPF throws
        /// InvalidOperationException when it is set on a window not shown with ShowDialog.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (IsModal)
                DialogResult = true;
        }
        #endregion

        #region Overridden functions
        /// <summary>
        /// Base handling runs first, then the table and licence are rebuilt for the new language.
        /// </summary>
        protected override void SettingManager_LanguageChanged()
        {
            base.SettingManager_LanguageChanged();
            fillDataGridShortcuts();
            wbLicence.NavigateToString(SettingManager.ActiveLanguage_ == ElnoNex.Language.Japanese ? ElnoNex.Properties.Resources.Licence_HTML_JP : ElnoNex.Properties.Resources.Licence_HTML_EN);
        }
        #endregion

        #region Private functions
        private void fillDataGridShortcuts()
        {
            var shortcuts = new ObservableCollection<ShortcutInfo>();
            // Only bindings whose command is a CMD with at least one input gesture become rows;
            // other command types are skipped.
            foreach (CommandBinding bd in commandBindingCollection_)
            {
                var cmd = bd?.Command as CMD;
                if (cmd?.InputGestures != null && cmd.InputGestures.Count >= 1)
                {
                    var sc = new ShortcutInfo
                    {
                        Command_ = cmd.Text,
                        Shortcut_ = cmd.GetInputGesturesText()
                    };

                    if (!string.IsNullOrEmpty(sc.Command_) && !string.IsNullOrEmpty(sc.Shortcut_))
                        shortcuts.Add(sc);
                }
            }

            if (actionShortcuts_ != null)
            {
                foreach (var kv in actionShortcuts_)
                {
                    var sc = new ShortcutInfo
                    {
                        Command_ = kv.Value.text,
                        Shortcut_ = string.Format("[{0}]", kv.Key.ToString())
                    };

                    if (!string.IsNullOrEmpty(sc.Command_) && !string.IsNullOrEmpty(sc.Shortcut_))
                        shortcuts.Add(sc);
                }
            }

            if (ladderInsCommands_ != null)
            {
                foreach (var cmd in ladderInsCommands_)
                {
                    if (cmd != null)
                    {
                        var sc = new ShortcutInfo
                        {
                            Command_ = string.Format("{0} ({1})", cmd.InstructionType, cmd.Comment),
                            Shortcut_ = cmd.KeyShortcuts.ToString()
                        };

                        if (!string.IsNullOrEmpty(sc.Command_) && !string.IsNullOrEmpty(sc.Shortcut_))
                            shortcuts.Add(sc);
                    }
                }
            }

            // A fresh collection is assigned on every call, so the rows are replaced rather than
            // appended. Headers are set by index, so the grid needs at least two columns.
            dgShortcuts.DataContext = shortcuts;
            dgShortcuts.Columns[0].Header = SettingManager.ActiveLanguage_ == ElnoNex.Language.Japanese ? "アクション" : "Action";
            dgShortcuts.Columns[1].Header = SettingManager.ActiveLanguage_ == ElnoNex.Language.Japanese ? "ショートカット" : "Shortcut";
        }
        #endregion
    }
}
