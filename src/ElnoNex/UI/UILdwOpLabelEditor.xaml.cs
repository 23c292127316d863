/*
 * Implements a window for editing operand labels: the factory New wraps the label dictionary of an
 * OperandLabelManager in an observable wrapper, puts a filtered CollectionViewSource over it and
 * binds the data grid to that view. Edits made in the grid or by Import change only the wrapped
 * items. CommandOK writes each item back into the dictionary, storing an empty string wherever the
 * label equals the operand's default. Filter buttons and Ctrl+digit shortcuts set activeFilter and
 * re-attach the filter handler so that the view is rebuilt. Export and Import use a UTF-16 text
 * file with one tab-separated operand and label per line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using ElnoNex.UI;
using UTILS;
using System.IO;
using static ElnoNex.PLC;

namespace ElnoNex.UI
{
    public partial class UILdwOpLabelEditor: UIWindow
    {

        /// <summary>
        /// Set only by New; supplies the default labels used by OK and Import.
        /// </summary>
        protected OperandLabelManager olm_;



        /// <summary>
        /// View source over ocdw_; its view is the grid's DataContext, and cvs_Filter decides which
        /// rows are shown.
        /// </summary>
        protected CollectionViewSource cvs_;

        /// <summary>
        /// Working copy bound to the grid; its items are written back to the label dictionary only
        /// in CommandOK_Executed.
        /// </summary>
        protected OCDictionaryWrapper<PLC_Operand, String> ocdw_;

        /// <summary>
        /// Operand type shown by the grid; zero or less, invalid and beyond, or N all mean no
        /// filtering.
        /// </summary>
        protected PLC_Operand.OpType activeFilter;

        /// <summary>
        /// Protected so instances come from New, which fills olm_, ocdw_ and cvs_; the constructor
        /// alone leaves them null.
        /// </summary>
        protected UILdwOpLabelEditor()
        {
            InitializeComponent();
            title_ = new EnJpText("FS Ladder - Operand Label Editor", "FS Ladder - オペランドラベルエディタ");
            // don't use this instance before SettingManager_LanguageChanged() has been called at least once
            SettingManager_LanguageChanged();
            this.CommandBindings.Add(new CommandBinding(InternalCommands.CommandOK, CommandOK_Executed, Command_CanExecute_True));
            this.CommandBindings.Add(new CommandBinding(InternalCommands.CommandCancel, CommandCancel_Executed, Command_CanExecute_True));
            this.CommandBindings.Add(new CommandBinding(InternalCommands.CommandImport, CommandImport_Executed, Command_CanExecute_True));
            this.CommandBindings.Add(new CommandBinding(InternalCommands.CommandExport, CommandExport_Executed, Command_CanExecute_True));

            // Fills icFilters with the items that both the filter buttons and the Ctrl+digit
            // shortcuts look up.
            PrepareFilterButtons();
        }

        // Equivalent to constructor, returns null if olm is null
        public static UILdwOpLabelEditor New(OperandLabelManager olm)
        {
            if (olm == null)
            {
                return null;
            }
            UILdwOpLabelEditor rv = new UILdwOpLabelEditor();
            rv.olm_ = olm;
            // The grid edits the wrapper's KVP items, so the manager's labels stay unchanged until
            // OK.
            rv.ocdw_ = OCDictionaryWrapper<PLC_Operand, String>.Wrap(olm.GetOpLabels());
            rv.cvs_ = new CollectionViewSource()
            {
                Source = rv.ocdw_
            };
            // Attached before the view is bound so the first view already applies activeFilter.
            rv.cvs_.Filter += rv.cvs_Filter;
            rv.dgLabelEditor.DataContext = rv.cvs_.View;
            return rv;
        }

        public OperandLabelManager OLM { get { return olm_; } }
        public override UIWindowType WindowType { get { return UIWindowType.OPERAND_LABEL_EDITOR; } }

        private void dw_Closed(object sender, EventArgs e)
        {
            if (cvs_ != null)
            {
                // Detaches the handler added in New and re-added by activateFilter.
                cvs_.Filter -= cvs_Filter;
            }
        }

        private void dw_Loaded(object sender, RoutedEventArgs e)
        {
            // Puts focus on the first row, column 1, so typing starts there.
            DWC.FocusDataGridandSelectCell(dgLabelEditor, 0, 1);
        }

        // ctrl+enter: OK
        // ctrl+number: filter
        private void dw_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                if (InternalCommands.CommandOK.CanExecute(null, this))
                {
                    InternalCommands.CommandOK.Execute(null, this);
                }
            }
            else
            if (e.Key.IsInInterval(Key.D0, Key.D9) && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                // The shortcut keys are stored on the filter items themselves, so the list bound
                // to icFilters is searched rather than mapping digits directly.
                List<IReadOnlyFilterItem<PLC_Operand.OpType>> fl = icFilters.DataContext as List<IReadOnlyFilterItem<PLC_Operand.OpType>>;
                if (fl == null)
                {
                    return;
                }
                foreach (FilterItem<PLC_Operand.OpType> fi in fl)
                {
                    if (fi != null)
                    {
                        // The first item whose shortcut matches wins; no match leaves the filter
                        // unchanged.
                        if (fi.ShortcutKey == e.Key)
                        {
                            this.activateFilter(fi);
                            break;
                        }
                    }
                }
            }
        }

        private void cvs_Filter(object sender, FilterEventArgs e)
        {
            KVP<PLC_Operand, String> op = e.Item as KVP<PLC_Operand, String>;
            if (op != null)
            {
                // With activeFilter equal to N every row passes; with activeFilter set to one real
                // type, only rows whose operand has that Type_ are accepted.
                e.Accepted = (this.activeFilter <= 0 || activeFilter >= PLC_Operand.OpType.invalid ||
                             activeFilter == PLC_Operand.OpType.N || op.Key.Type_ == this.activeFilter );
            }
        }

        private void FilterButton_Click(object sender, RoutedEventArgs e)
        {
            // A button without a FilterItem tag yields null, which activateFilter ignores.
            this.activateFilter((sender as Button)?.Tag as FilterItem<PLC_Operand.OpType>);
        }

        #region Commands
        private void Command_CanExecute_True(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CommandOK_Executed(object sender, ExecutedRoutedEventArgs e)
        {

            foreach (var kvp in ocdw_)
            {
                String dlabel = olm_.GetDefaultOperandLabel(kvp.Key);
                // def is false when there is no default label.
                bool def = dlabel?.Equals(kvp.Value) ?? false;
                if (String.IsNullOrEmpty(dlabel) || !def)
                {
                    // Labels differing from the default, or operands with no default, are stored
                    // as typed.
                    this.ocdw_.ItemToDictionary(kvp);
                }
                else if (def)
                {
                    // A label equal to the default is stored as an empty string.
                    this.ocdw_.ItemToDictionary(new KVP<PLC_Operand, String>(kvp.Key, ""));
                }
            }

            // DialogResult may only be set on a window shown modally.
            if (this.IsModal)
            {
                this.DialogResult = true;
            }

            // Avoids calling Close again while the window is already closing.
            if (!this.isClosing_)
            {
                this.Close();
            }
        }

        private void CommandCancel_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (this.IsModal)
            {
                this.DialogResult = false;
            }

            if (!this.isClosing_)
            {
                this.Close();
            }
        }

        private void CommandImport_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            FileManager.FilePath fp = FileManager.FilePath.New(Properties.Settings.Default.LastUsedFolderPath, EnumToString.GetText(MSG.OPERAND_LABELS), "txt");
            if (fp == null)
            {
                return;
            }

            RetCode r = FileManager.GetFilePath(false, ref fp, EnumToString.GetText(MSG.IMPORT_OPERAND_LABELS), EnumToString.GetText(MSG.OPERAND_LABELS));
            if (r == RetCode.Cancel)
            {
                return;
            }

            if (r != RetCode.OK)
            {
                ProjectManager.InformUserAboutFailureOrSuccess(InternalCommands.CommandImport.Text, r);
                return;
            }

            FileStream fs = null;
            try
            {
                fs = new FileStream(fp.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 262144, FileOptions.SequentialScan);
                // Caps the file at 128 bytes per entry; with 100 entries, a file over 12800 bytes
                // is rejected, and with no entries any non-empty file is rejected.
                if (fs.Length > 64 * ocdw_.Count * sizeof(char))
                {
                    ProjectManager.InformUserAboutFailureOrSuccess(InternalCommands.CommandImport.Text, RetCode.IO_INV_FILE);
                    return;
                }

                // Values are the same KVP objects held by ocdw_, so assigning through cdict
                // updates the grid items directly.
                Dictionary<PLC_Operand, KVP<PLC_Operand, String>> cdict = this.ocdw_.ToDictionary(kvp => kvp.Key);

                using (StreamReader sr = new StreamReader(fs, Encoding.Unicode))
                {
                    // The reader now owns and disposes the stream; clearing fs stops the finally
                    // block from closing it a second time.
                    fs = null;
                    String line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Splits only at the first tab, so a label may itself contain tabs; a line
                        // with an empty operand or empty label yields fewer than two parts and is
                        // skipped.
                        String[] vals = line.Split(new char[] { '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                        if (vals.Length == 2)
                        {
                            PLC_Operand op = PLC_Operand.GetNewOperand(vals[0]);
                            // Only operands that parse to a real type and already have a row are
                            // imported; lines naming unknown operands are ignored.
                            if (op != null && op.Type_ != PLC_Operand.OpType.invalid && op.Type_ != PLC_Operand.OpType.N && cdict.ContainsKey(op))
                            {
                                // Drops spaces and control characters but keeps tabs, e.g. "Motor
                                // 1" becomes "Motor1".
                                String label = vals[1]?.RemoveAllExceptMatchedChars((char ch) => ch > ' ' || ch == '\t');
                                bool sameAsDefault = olm_.GetDefaultOperandLabel(op)?.Equals(label) ?? false;
                                if (cdict[op].Value != label)
                                {
                                    // A label equal to the default is kept whole; any other label
                                    // is passed through SubStr(0, 32).
                                    cdict[op].Value = sameAsDefault ? label : label?.SubStr(0, 32);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectManager.InformUserAboutFailureOrSuccess(InternalCommands.CommandImport.Text, FileManager.ExceptionToRetCode(ex));
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        private void CommandExport_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            FileManager.FilePath fp = FileManager.FilePath.New(Properties.Settings.Default.LastUsedFolderPath, EnumToString.GetText(MSG.OPERAND_LABELS), "txt");
            if (fp == null)
            {
                return;
            }


            RetCode r = FileManager.GetFilePath(true, ref fp, EnumToString.GetText(MSG.EXPORT_OPERAND_LABELS), EnumToString.GetText(MSG.OPERAND_LABELS));
            if (r == RetCode.Cancel)
            {
                return;
            }

            if (r != RetCode.OK)
            {
                ProjectManager.InformUserAboutFailureOrSuccess(InternalCommands.CommandExport.Text, r);
                return;
            }

            FileStream fs = null;
            try
            {
                // FileMode.Create overwrites an existing file.
                fs = new FileStream(fp.FullPath, FileMode.Create);

                using (StreamWriter sw = new StreamWriter(fs, Encoding.Unicode))
                {
                    // The writer now owns the stream, which it disposes at the end of the using
                    // block.
                    fs = null;
                    foreach (var kvp in ocdw_)
                    {
                        // Writes every entry, whatever filter is active, in the operand-tab-label
                        // form that Import reads back.
                        sw.WriteLine(kvp.Key.ToString() + '\t' + kvp.Value);
                    }
                    sw.Flush();
                }
            }
            catch (Exception ex)
            {
                ProjectManager.InformUserAboutFailureOrSuccess(InternalCommands.CommandExport.Text, FileManager.ExceptionToRetCode(ex));
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }
        #endregion commands

        // utils

        protected void PrepareFilterButtons()
        {
            this.icFilters.DataContext = DWC.PrepareOpFilterItems();
        }


        protected void activateFilter(FilterItem<PLC_Operand.OpType> ofi)
        {
            if (ofi == null)
            {
                return;
            }
            // In a WPF DataGrid the first CommitEdit commits the cell and the second commits the
            // row, so a pending edit is saved before the view is filtered again.
            dgLabelEditor.CommitEdit();
            dgLabelEditor.CommitEdit();
            activeFilter = ofi.Filter;
            // Removing and re-adding the handler makes the CollectionViewSource reapply the filter
            // with the new activeFilter.
            cvs_.Filter -= cvs_Filter;
            cvs_.Filter += cvs_Filter;
            DWC.FocusDataGridandSelectCell(dgLabelEditor, 0, 1);
        }

        protected override void SettingManager_LanguageChanged()
        {
            base.SettingManager_LanguageChanged();
            // Called from the constructor and again on each language change to relabel the three
            // grid columns.
            dgcValue.Header = SettingManager.ActiveLanguage_ == ElnoNex.Language.Japanese ? "値" : "Value";
            dgcLabel.Header = SettingManager.ActiveLanguage_ == ElnoNex.Language.Japanese ? "ラベル" : "Label";
            dgcDefaultLabel.Header = SettingManager.ActiveLanguage_ == ElnoNex.Language.Japanese ? "デフォルトのラベル" : "Default Label";

        }
    }

}
