/*
 * Keeps one static active project and routes the WPF project commands through it.
 * ProjectCmdExecuted first runs the unsaved-changes check for New, Open and Close. Where needed it
 * asks FileManager for a path, then calls the dialog-free operations New, Open, Save or Close,
 * which replace or update the project. Failures are shown in a message box whose text comes from
 * GetFailMessage. Replacing the project goes through the AP setter, which moves the ladder's
 * DataUpdated subscription to the new project, calls PrepareToDie on the old one and raises
 * StaticPropertyChanged; that subscription sets the changed flag the check reads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using UTILS;

namespace ElnoNex
{
    // Owns the active project (AP) and carries out the project commands New, Open, Save, Save As and Close.
    // The dialogs stay in the command path; New, Open(path), Save(path), Close and the changed-check decision run without them.
    public static class ProjectManager
    {
        /// <summary>
        /// Assigned only inside the AP setter, so the DataUpdated subscription always belongs to
        /// the ladder of the project held here.
        /// </summary>
        private static ProjectData ap_;

        /// <summary>
        /// Starting text of the mnemonic program in a new project: two placeholder comment lines, a
        /// blank line, END and a trailing empty line; New sets the caret to (2, 0).
        /// </summary>
        private static readonly IReadOnlyList<string> newMnemonicProgram_ = new List<string>()
        {
            "//$PROJECT_NAME$",
            "//$DATE$",
            "",
            "END",
            ""
        };

        /// <summary>
        /// Static change event for bindings to the static properties; the sender is always null,
        /// and it is raised for "AP" and "ActualProjectName".
        /// </summary>
        public static event PropertyChangedEventHandler StaticPropertyChanged;

        public static ProjectData AP
        {
            get { return ap_; }
            private set
            {
                // Assigning the held instance again, including null over null, skips the
                // unhooking, PrepareToDie and the notification.
                if (ap_ == value) return;

                ProjectData old = ap_;
                // The old ladder is unhooked before anything else, so its later DataUpdated events
                // no longer reach Ladder_DataUpdated.
                if (old?.ldr != null) old.ldr.DataUpdated -= Ladder_DataUpdated;

                ap_ = value;
                if (ap_?.ldr != null) ap_.ldr.DataUpdated += Ladder_DataUpdated;

                // The old project is prepared to die only after ap_ already points at the
                // replacement, and the notification follows last.
                old?.PrepareToDie();
                OnStaticPropertyChanged("AP");
            }
        }

        public static string ActualProjectName
        {
            get { return AP?.ProjectName; }
        }

        // unsaved changes in the active project: a New, Open or Close has to ask first
        public static bool HasUnsavedChanges
        {
            // A dead project counts as having no unsaved changes, as does no project.
            get { return AP != null && !AP.IsDead && AP.IsChangedAfterSave; }
        }

        #region commands

        public static void ProjectCmdExecuted(object target, ExecutedRoutedEventArgs e)
        {
            // With null arguments nothing runs and Handled stays false.
            if (e == null) return;

            if (e.Command == Commands.New)
            {
                if (!canActionContinue_FileChangedCheck(Commands.New.Text)) return;
                RetCode rc = New();
                if (rc != RetCode.OK) InformUserAboutFailureOrSuccess(Commands.New.Text, rc);
            }
            else if (e.Command == Commands.Open)
            {
                if (!canActionContinue_FileChangedCheck(Commands.Open.Text)) return;
                // The current project's path, or null without a project, goes into GetFilePath;
                // false is the argument used for opening, true for saving.
                FileManager.FilePath fp = AP?.file;
                RetCode rc = FileManager.GetFilePath(false, ref fp, Commands.Open.Text);
                if (rc == RetCode.OK) rc = Open(fp);
                // OK_FALSE is treated like OK here and shows no message.
                if (rc != RetCode.OK && rc != RetCode.OK_FALSE)
                    InformUserAboutFailureOrSuccess(Commands.Open.Text, rc, fp?.FullPath);
            }
            else if (e.Command == Commands.Save)
            {
                saveCmd(false);
            }
            else if (e.Command == Commands.SaveAs)
            {
                saveCmd(true);
            }
            else if (e.Command == Commands.Close)
            {
                if (!canActionContinue_FileChangedCheck(Commands.Close.Text)) return;
                Close();
            }
            else return;

            // Reached only for the five project commands; any other command returns earlier and
            // leaves Handled false so routing continues.
            e.Handled = true;
        }

        public static void ProjectCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (e == null) return;

            // New and Open are always enabled; Save, Save As and Close need a live project.
            if (e.Command == Commands.New || e.Command == Commands.Open)
                e.CanExecute = true;
            else if (e.Command == Commands.Save || e.Command == Commands.SaveAs || e.Command == Commands.Close)
                e.CanExecute = AP != null && !AP.IsDead;
            else return;

            e.Handled = true;
        }

        // returns false if the user cancels (or the asked save fails)
        public static bool canActionContinue_FileChangedCheck(string title)
        {
            if (!HasUnsavedChanges) return true;
            return askToSaveChanges(title);
        }

        private static bool askToSaveChanges(string title)
        {
            EnJpText question = new EnJpText("The project has been changed. Do you want to save the changes?",
                                             "プロジェクトが変更されています。変更を保存しますか？");
            MessageBoxResult res = MessageBox.Show(question.Text, "FS Ladder - " + title,
                                                   MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            // Yes continues only if the save returns exactly OK, so OK_FALSE or a failure stops
            // the action; Cancel or closing the box returns false.
            if (res == MessageBoxResult.Yes) return saveCmd(false) == RetCode.OK;
            return res == MessageBoxResult.No;
        }

        private static RetCode saveCmd(bool saveAs)
        {
            if (AP == null || AP.IsDead) return RetCode.NO_LDR;

            string title = saveAs ? Commands.SaveAs.Text : Commands.Save.Text;
            FileManager.FilePath fp = AP.file;
            RetCode rc = RetCode.OK;
            // A project that was never saved has no file, so plain Save also asks for a path.
            if (saveAs || fp == null)
                rc = FileManager.GetFilePath(true, ref fp, title);

            if (rc == RetCode.OK) rc = Save(fp);
            // The error is shown here, so callers such as askToSaveChanges only read the code.
            if (rc != RetCode.OK && rc != RetCode.OK_FALSE)
                InformUserAboutFailureOrSuccess(title, rc, fp?.FullPath);
            return rc;
        }

        #endregion

        #region project operations (no dialogs)

        // a new project: NumOfRungsInNewFile empty rungs, END on the rung RungWithEND (from the end if negative)
        public static RetCode New()
        {
            // Example: 10 rungs and RungWithEND -1 give idxEND 9, the last rung; RungWithEND -20
            // gives -10, which the clamp raises to 0.
            int nRungs = Properties.Settings.Default.NumOfRungsInNewFile.Limit(1, Ladder.MAX_NUMBER_OF_RUNGS);
            int idxEND = Properties.Settings.Default.RungWithEND;
            if (idxEND < 0) idxEND += nRungs;
            idxEND = idxEND.Limit(0, nRungs - 1);

            Ladder ldr = new Ladder();
            RetCode rc = ldr.InsertBlockRungs(0, false, out _, nRungs);
            // The wire fills columns 0 to IdxLastCol - 1, so the END instruction in the last
            // column is connected across the rung.
            if (rc == RetCode.OK) rc = ldr.WireHorizontal(idxEND, new Range(0, Ladder.IdxLastCol - 1));
            if (rc == RetCode.OK) rc = ldr.InsertInstruction(new PLC_Instruction(PLC_Instruction.InsType.END), idxEND, Ladder.IdxLastCol);
            if (rc != RetCode.OK)
            {
                // On any failure the half-built ladder is discarded and AP keeps its current
                // project.
                ldr.PrepareToDie();
                return rc;
            }

            MPEditor mpe = new MPEditor(newMnemonicProgram_);
            mpe.SetCaret(new TextPosition(2, 0));

            // A null file marks the project as never saved; the label manager starts as null.
            AP = new ProjectData(null, ldr, null, mpe);
            return RetCode.OK;
        }

        public static RetCode Open(FileManager.FilePath filePath)
        {
            RetCode rc = FileManager.Open(filePath, out List<ICanDoBin> icdboList);
            if (rc != RetCode.OK) return rc;

            // Only a ladder is required; a file without a label manager or mnemonic editor still
            // opens with those parts null.
            Ladder ldr = icdboList.OfType<Ladder>().FirstOrDefault();
            if (ldr == null) return RetCode.INV_BIN_DATA;

            AP = new ProjectData(filePath,
                                 ldr,
                                 icdboList.OfType<OperandLabelManager>().FirstOrDefault(),
                                 icdboList.OfType<MPEditor>().FirstOrDefault());
            return RetCode.OK;
        }

        public static RetCode Save(FileManager.FilePath filePath)
        {
            if (AP == null || AP.IsDead) return RetCode.NO_LDR;

            List<ICanDoBin> icdboList = new List<ICanDoBin>() { AP.ldr, AP.olm };
            // The mnemonic editor is written only when the project has one.
            if (AP.MPE != null) icdboList.Add(AP.MPE);

            RetCode rc = FileManager.Save(filePath, icdboList);
            if (rc != RetCode.OK) return rc;

            // The old path is compared before it is overwritten, so the name notification fires
            // only when the project is saved under a different path.
            bool isNewName = AP.file?.FullPath != filePath.FullPath;
            AP.file = filePath;
            AP.IsChangedAfterSave = false;
            if (isNewName) OnStaticPropertyChanged("ActualProjectName");
            return RetCode.OK;
        }

        public static void Close()
        {
            // Going through the setter unhooks the ladder and calls PrepareToDie on the closed
            // project.
            AP = null;
        }

        #endregion

        #region messages

        public static EnJpText GetFailMessage(RetCode retCode)
        {
            EnJpText msg;
            // Codes without an entry in dictRetCode fall back to the enum name in both languages.
            if (!EnumToString.dictRetCode.TryGetValue(retCode, out msg))
                msg = new EnJpText(retCode.ToString(), retCode.ToString());

            // Exception details are appended only for IO_EXCEPTION; text mapped from the HRESULT
            // is preferred, otherwise ex.Message is used for both languages.
            Exception ex = FileManager.LastExeption_;
            if (retCode == RetCode.IO_EXCEPTION && ex != null)
            {
                EnJpText exMsg = EnumToString.GetEnJpText((HRESULT)ex.HResult) ?? new EnJpText(ex.Message, ex.Message);
                msg = new EnJpText(msg.EN + " " + exMsg.EN, msg.JP + " " + exMsg.JP);
            }
            return msg;
        }

        public static string GetFailMessageString(RetCode retCode, Language lang)
        {
            return GetFailMessage(retCode).GetText(lang);
        }

        // the message and, for a failure, what failed; image None: chosen from retCode
        public static MessageBoxResult InformUserAboutFailureOrSuccess(string title, RetCode retCode, string msg = null,
                                                                        MessageBoxButton button = MessageBoxButton.OK,
                                                                        MessageBoxImage image = MessageBoxImage.None)
        {
            if (image == MessageBoxImage.None)
                image = retCode == RetCode.OK ? MessageBoxImage.Information
                      : retCode == RetCode.OK_FALSE ? MessageBoxImage.Warning : MessageBoxImage.Error;

            // Only codes that compare below OK_FALSE get the fail text; with a path in msg the
            // result is the path, a line break, then the fail text.
            string failMsg = retCode < RetCode.OK_FALSE ? GetFailMessage(retCode).Text : null;
            string text = string.IsNullOrEmpty(msg) ? failMsg
                        : failMsg == null ? msg : msg + Environment.NewLine + failMsg;

            return MessageBox.Show(text ?? "", title ?? "", button, image);
        }

        #endregion

        private static void Ladder_DataUpdated(object sender, EventArgs e)
        {
            // Events from a ladder other than the active one are ignored, so only the active
            // project is marked changed.
            if (ap_ != null && sender == ap_.ldr) ap_.IsChangedAfterSave = true;
        }

        private static void OnStaticPropertyChanged(string propertyName)
        {
            StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(propertyName));
        }
    }
}
