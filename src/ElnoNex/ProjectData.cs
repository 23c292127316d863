/*
 * Bundles a ladder program with its operand label manager, undo history, usage monitor, file path
 * and an optional editor, and tracks whether the editor's data has changed since saving. The
 * constructor creates any missing ladder or label manager and takes the undo history and usage
 * monitor from the ladder. Teardown clears the held references and passes PrepareToDie down to the
 * ladder and the editor. IsDead starts that teardown once the ladder has died or the undo history
 * is gone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ElnoNex
{
    public class ProjectData : ICanPrepareToDie
    {
        public Ladder ldr;
        public OperandLabelManager olm;
        public UndoMaster<Ladder.UndoActionRecord, LadderSelectionForUndoMaster> um;
        public FileManager.FilePath file;
        public bool IsChangedAfterSave;
        public OperandUsageMonitorReadOnly oum;
        protected MPEditor mpe_;

        public ProjectData(FileManager.FilePath projFile,
                           Ladder ladder = null,
                           OperandLabelManager olManager = null,
                           MPEditor mpEditor = null)
        {
            ldr = (ladder == null) ? new Ladder() : ladder;

            olm = (olManager == null) ? new OperandLabelManager() : olManager;
            olm?.SetLanguageOfDefaultLabels(SettingManager.ActiveLanguage_);

            um = ldr.UndoMaster_;

            // The ladder is handed the same label manager this object holds, so both refer to one
            // instance.
            ldr.OperandLabelManager_ = olm;

            file = projFile;
            IsChangedAfterSave = false;
            oum = ldr.OperanUsageMonitor_;

            // Assigning through the property, not the field, attaches the change handler.
            MPE = mpEditor;
        }

        public static ProjectData New(FileManager.FilePath projFile,
                                      List<byte> ladderBin,
                                      OperandLabelManager olManager = null)
        {
            var ldr = Ladder.NewFromBin(ladderBin);
            // An unparsable binary yields null instead of a project without a ladder.
            if (ldr == null) return null;

            return new ProjectData(projFile, ldr, olManager, null);
        }

        public bool IsDead
        {
            get
            {
                if ((ldr == null) || ldr.IsDead || (um == null))
                {
                    // Reading IsDead tears down whatever is left; afterwards both fields are null,
                    // so later reads return true without tearing down again.
                    if ((ldr != null) || (um != null)) PrepareToDie();
                    return true;
                }

                return false;
            }
        }

        public void PrepareToDie()
        {
            file = null;
            olm = null;
            um = null;
            oum = null;

            if (ldr != null)
            {
                ldr.PrepareToDie();
                ldr = null;
            }

            if (MPE != null)
            {
                MPE.PrepareToDie();
                MPE = null;
            }
        }

        public string ProjectName
        {
            get
            {
                if (ldr == null) return null;

                if (!String.IsNullOrEmpty(file?.FileNameWithoutExtension))
                    return file.FileNameWithoutExtension;

                // Used when there is no file or its name is empty.
                return "NewProject";
            }
        }

        public MPEditor MPE
        {
            get => mpe_;

            set
            {
                // Casting to object compares references and ignores any overloaded ==, so
                // reassigning the same editor keeps it alive.
                if ((object)mpe_ == (object)value) return;

                // A replaced editor is unsubscribed and torn down.
                if (mpe_ != null)
                {
                    mpe_.PropertyChanged -= MPEditor__PropertyChanged;
                    mpe_.PrepareToDie();
                }

                mpe_ = value;

                if (mpe_ != null)
                    mpe_.PropertyChanged += MPEditor__PropertyChanged;
            }
        }

        private void MPEditor__PropertyChanged(object sender,
                                               PropertyChangedEventArgs e)
        {
            if (e == null) return;

            // Only a change to this property marks the project unsaved.
            if (e.PropertyName == "MPData_")
                IsChangedAfterSave = true;
        }
    }
}
