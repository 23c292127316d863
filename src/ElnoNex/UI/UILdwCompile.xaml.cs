/*
 * Hosts a compile view that compiles either a ladder project or mnemonic text, then lets the user
 * save the resulting program to a file or copy it to the selected device. Compilation ends in
 * CVR_Compiling_Finished, which stores the program in mp_ and calls CompileFinished.
 * CompileFinished reshows the window and, if the settings allow it, starts Save To Device. For a
 * CB_LPC54606 board, the program is serialized to bytes and written as "program.txt" through the
 * file manager given by setUIFM. It is then read back and compared byte by byte. For a disk
 * device, it is saved as program.txt on the device disk, after any existing file is renamed to a
 * backup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ElnoNex.Properties;
using UTILS;

namespace ElnoNex.UI
{
	public partial class UILdwCompile : UIWindow
	{
        /// <summary>
        /// Compiled program from the last compile; null or zero lines means compilation failed.
        /// </summary>
        protected PLC_MnemonicProgram mp_ = null;
        /// <summary>
        /// Set by CompileFinished; both save commands stay disabled until it is true.
        /// </summary>
        protected bool compileFinished_ = false;
        /// <summary>
        /// Transfer info of the last board write, kept so the read-back can be compared against it;
        /// cleared if the read-back cannot be started.
        /// </summary>
        private FileTransferInfo fti_written_ = null;

		/// <summary>
		/// Supplied through setUIFM; while it is null the board path of Save To Device cannot be
		/// enabled.
		/// </summary>
		private UIFileManager_smartPLCv3 uifm_ = null;

		protected UILdwCompile()
		{
			InitializeComponent();

			cvr.Focusable = true;
			cvr.Focus();
			Keyboard.Focus(cvr);
			
			this.CommandBindings.Add(new CommandBinding(InternalCommands.CommandClose, CommandClose_Executed, Command_CanExecute_True));
			this.CommandBindings.Add(new CommandBinding(Commands.SaveAs, CommandSaveAs_Executed, CommandSaveAs_CanExecute));
			this.CommandBindings.Add(new CommandBinding(Commands.SaveToDevice, CommandSaveToDevice_Executed, CommandSaveToDevice_CanExecute));
			// Copies the compile view's own command bindings to the window so those commands also
			// resolve here.
			this.CommandBindings.AddRange(cvr.CommandBindings);

			// Static event subscription, removed again in OnClosed so the static event does not
			// keep this window referenced after it closes.
			DeviceManager.StaticPropertyChanged += DeviceManager_StaticPropertyChanged;
            cvr.Compiling_Finished += CVR_Compiling_Finished;
		}

		public UILdwCompile(UILadder uil) : this()
		{
			string pn = uil?.ProjectData?.ProjectName;
			// For project "Pump" the title becomes "ALRATO Ladder - Compiler - Pump"; a null or
			// empty name adds no suffix.
			string fn = string.IsNullOrEmpty(pn) ? "" : " - " + pn;
			title_ = new EnJpText("ALRATO Ladder - Compiler" + fn, "ALRATO Ladder - コンパイラ" + fn);
			SettingManager_LanguageChanged();

			cvr.StartCompilation(uil);
        }

		public UILdwCompile(IReadOnlyList<string> mpText, string projectName) : this()
		{
			string fn = string.IsNullOrEmpty(projectName) ? "" : " - " + projectName;
			title_ = new EnJpText("ALRATO Ladder - Compiler" + fn, "ALRATO Ladder - コンパイラ" + fn);
			SettingManager_LanguageChanged();

			cvr.StartCompilation(mpText, projectName);
		}

		public override UIWindowType WindowType { get { return UIWindowType.COMPILER; } }


		public void setUIFM(UIFileManager_smartPLCv3 uifm)
		{
			uifm_ = uifm;
		}

        protected override void OnClosed(EventArgs e)
		{
			DeviceManager.StaticPropertyChanged -= DeviceManager_StaticPropertyChanged;
			cvr.Compiling_Finished -= CVR_Compiling_Finished;
			base.OnClosed(e);
		}


		private void DeviceManager_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "SelectedDevice")
			{
				// Posted to the application dispatcher so CanExecute of Save To Device is
				// re-evaluated for the newly selected device.
				App.Current.Dispatcher.BeginInvoke((Action)(delegate () { CommandManager.InvalidateRequerySuggested(); }));
			}
		}

        private void dw_Loaded(object sender, RoutedEventArgs e)
		{
			this.Activate();
		}

        private void DtRefreshCommands__Tick(object sender, EventArgs e)
		{
			CommandManager.InvalidateRequerySuggested();
		}


		private void CVR_Compiling_Finished(UICompileViewResult sender, PLC_MnemonicProgram mp)
		{
			mp_ = mp;

			// A null program or one with no lines counts as failure; the message is queued at
			// background priority.
			if((mp_?.MPLines_ == null) || (mp_.MPLines_.Count < 1))
			{
				App.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, (System.Threading.SendOrPostCallback)delegate(object x)
				{
					MessageBox.Show(EnumToString.GetText(MSG.COMPILATION_FAILED), Title, MessageBoxButton.OK, MessageBoxImage.Error);
					Activate();
					CommandManager.InvalidateRequerySuggested();
				}, null);
			}
			else if(!mp_.HasErrors)
			{
				// Auto-saves to a file only when the selected device has no disk path and is not
				// the board, i.e. when neither Save To Device path applies.
				if(string.IsNullOrEmpty(DeviceManager.SelectedDevice?.SmartPLCDisk) && !(DeviceManager.SelectedDevice?.IsCB_LPC54606 == true))
				{
					cvr.Save(Title);
				}
			}

			// Reached on success, on errors and on failure alike.
			CompileFinished();
		}

		public void WriteDataToCB_LPC54606_finished(IDeviceDataReadOnly dd, FileTransferInfo fti, RetCode retCode)
		{
			// Without a file manager the written file cannot be read back, so the user is only
			// warned.
			if(uifm_?.getVMFM() == null)
			{
				warn_file_transfered_but_not_checked(dd, fti?.Name);
				return;
			}
			fti_written_ = fti;

			try
			{
				uifm_?.setColorScheme(ColorScheme);
				uifm_?.setParentWindow(this);
				// Reads program.txt back; ReadFileForCheck_finished compares it with fti_written_.
				if(uifm_?.ReadFileFormSmartPLCv3("program.txt", new VMFMFileTransferCallback(ReadFileForCheck_finished), null) != true)
				{
					fti_written_ = null; warn_file_transfered_but_not_checked(dd, fti?.Name);
				}
			}
			catch(Exception ex)
			{
				DeviceManager.LogException(dd, ex);
			}
		}

		public void ReadFileForCheck_finished(IDeviceDataReadOnly dd, FileTransferInfo fti, RetCode retCode)
		{
			// BadState from the read is treated as success.
			if(retCode == RetCode.BadState) retCode = RetCode.OK;

			App.Current.Dispatcher.BeginInvoke((Action)delegate()
			{
				if(retCode != RetCode.OK)
				{
					err_file_transfered_but_check_has_failed(dd, fti?.Name, retCode);
					return;
				}

				// Fails if nothing was recorded as written or the read-back name differs from the
				// written one.
				if((fti_written_?.Data == null) || (string.Compare(fti_written_?.Name, fti?.Name) != 0))
				{
					err_file_transfered_but_check_has_failed(dd, fti?.Name, RetCode.FM_FAILED);
					return;
				}

				int bl = fti_written_.Data.Length;
				// Length is checked first; e.g. 120 written bytes against 119 read bytes fails
				// with FM_FAILED before any byte is compared.
				if(bl != fti.Data?.Length)
				{
					err_file_transfered_but_check_has_failed(dd, fti?.Name, RetCode.FM_FAILED);
					return;
				}
				for(int i = 0; i < fti_written_.Data.Length; i++)
				{
					if(fti_written_.Data[i] != fti.Data[i])
					{
						err_file_transfered_but_check_has_failed(dd, fti?.Name, RetCode.FM_FAILED);
						return;
					}
				}

				EnJpText msg = new EnJpText($"\"{fti?.Name}\": The file has been successfully transferred and checked.", $"「{fti?.Name}」:ファイルが正常に転送およびチェックされました。");
				DeviceManager.LogInfo(dd, msg);
				ProjectManager.InformUserAboutFailureOrSuccess(
					string.Format("{0} <-> SmartPLC", fti?.Name),
					retCode,
					msg.Text,
					MessageBoxButton.OK,
					MessageBoxImage.None
				);

				if(Properties.Settings.Default.IsAutoResetAfterProgramCopy && retCode == RetCode.OK)
				{
					// Auto-reset happens only after program.txt itself was verified.
					if("program.txt".Equals(fti?.Name)) DeviceManager.ResetDevice();
				}
			});
		}

		private void Command_CanExecute_True(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
		}

		private void CommandSaveAs_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// Save As allows a program with errors, as long as it has at least one line.
			e.CanExecute = compileFinished_ && (mp_?.MPLines_ != null) && (mp_.MPLines_.Count > 0);
		}

		private void CommandSaveToDevice_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			DeviceData dd = DeviceManager.SelectedDevice;
			var Disk_ = dd?.SmartPLCDisk;

			// A null uifm_ or VMFM yields null, which is not false, so the board path is disabled
			// unless a file manager exists and is idle.
			bool b_CB = (dd?.IsCB_LPC54606 == true) && (uifm_?.getVMFM()?.IsOperationInProgress == false);
			// The disk path needs a non-board device with a disk path whose disk is ready.
			bool b_DK = ((dd?.IsCB_LPC54606 == false)
							&& !string.IsNullOrEmpty(Disk_)
							&& dd.IsDiskReadyToUse);

			e.CanExecute = compileFinished_ && (mp_?.MPLines_ != null) && (mp_.MPLines_.Count > 0) && !mp_.HasErrors && (b_DK || b_CB);

			// Shows the disk path only for disk devices; boards and devices without a disk path
			// show nothing.
			tbDisk.Text = (!string.IsNullOrEmpty(Disk_) && (dd?.IsCB_LPC54606 != true)) ? Disk_ : "";
		}


		private void CommandClose_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			// Avoids calling Close again while the window is already closing.
			if(!isClosing_) Close();
		}

		private void CommandSaveAs_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			cvr.Save(Title);
		}

		private void CommandSaveToDevice_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			DeviceData dd = DeviceManager.SelectedDevice;
			var Disk_ = dd?.SmartPLCDisk;

			// Rechecked here because CompileFinished also executes this command directly.
			if( ((mp_?.MPLines_ == null) || (mp_.MPLines_.Count < 1)) || mp_.HasErrors) return;

			RetCode retCode = RetCode.FAIL;
			if(dd?.IsCB_LPC54606 == true)
			{
				// Returns when the file manager is missing or busy, mirroring the CanExecute rule.
				if(uifm_?.getVMFM()?.IsOperationInProgress != false) return;

				byte[] bin = null;
				try
				{
					using(var ms = new System.IO.MemoryStream())
					{
						retCode = mp_.SaveMPtoBinStreamForceInvalid(ms);

						// BadState from serialization is accepted like OK.
						if((retCode == RetCode.OK) || (retCode == RetCode.BadState))
						{
							bin = ms.ToArray();
							if((bin != null) && (bin.Length != 0))
							{
								uifm_?.setColorScheme(ColorScheme);
								uifm_?.setParentWindow(this);
								// Only says whether the write request was accepted; its result
								// arrives in WriteDataToCB_LPC54606_finished.
								retCode = (uifm_?.getVMFM().WriteFileToSmartPLCv3(bin, "program.txt", new VMFMFileTransferCallback(WriteDataToCB_LPC54606_finished), null) == true) ? RetCode.OK : RetCode.FM_CB_BADSTATE;
							}
						}
						
						// Only negative codes are reported; OK and other non-negative codes pass
						// silently.
						if(retCode < 0)
						{
							DeviceManager.LogError(
								dd,
								new EnJpText($"\"{"program.txt"}\" save failed.", $"「{"program.txt"}」の保存に失敗しました。"),
								ProjectManager.GetFailMessage(retCode)
							);
							ProjectManager.InformUserAboutFailureOrSuccess(
								"program.txt",
								retCode,
								null,
								MessageBoxButton.OK,
								MessageBoxImage.None
							);
						}
					}
				}
				catch(Exception ex)
				{
					DeviceManager.LogException(dd, ex);
				}

				return;
			}

			if(string.IsNullOrEmpty(Disk_) || !dd.IsDiskReadyToUse) return;

			var fpSave = FileManager.FilePath.New(Disk_, "program", ".txt");
			if(fpSave == null) return;
			FileManager.FilePath fpNew;

			// BadState from the backup rename is accepted; any other failure asks the user, and
			// any answer but Yes aborts the save.
			retCode = FileManager.RenameToBackupIfExists(fpSave, out fpNew);
			if((retCode != RetCode.OK) && (retCode != RetCode.BadState))
			{
				DeviceManager.LogError(
					dd,
					new EnJpText($"Create backup of \"{fpSave?.FullPath}\" failed.", $"「{fpSave?.FullPath}」のバックアップを作成できませんでした。"),
					ProjectManager.GetFailMessage(retCode)
				);
				if(ProjectManager.InformUserAboutFailureOrSuccess(
					EnumToString.GetText(MSG.IO_CREATE_BACKUP),
					retCode,
					EnumToString.GetText(MSG.IO_Q_IGNORE_ERR_AND_TRY_SAVE),
					MessageBoxButton.YesNo,
					MessageBoxImage.Error
				) != MessageBoxResult.Yes) return;
			}

			// A non-null fpNew means an existing program.txt was renamed to it.
			if(fpNew != null)
			{
				DeviceManager.LogInfo(
					dd,
					new EnJpText($"\"{fpSave?.FullPath}\" renamed to \"{fpNew?.FullPath}\".", $"「{fpSave?.FullPath}」は「{fpNew?.FullPath}」に名前変更されました。")
				);
			}

			// The serializer is passed as a delegate, so FileManager.Save writes the program into
			// its own stream.
			retCode = FileManager.Save(fpSave, mp_.SaveMPtoBinStreamForceInvalid);
			if(retCode == RetCode.OK)
			{
				var msg = new EnJpText($"Program saved to \"{fpSave?.FullPath}\".", $"プログラムを 「{fpSave?.FullPath}」に保存しました。");
				DeviceManager.LogInfo(
					dd,
					msg
				);

				// On this path the reset depends only on the setting and happens before the user
				// is informed.
				if(Properties.Settings.Default.IsAutoResetAfterProgramCopy)
				{
					DeviceManager.ResetDevice();
				}
				ProjectManager.InformUserAboutFailureOrSuccess(
					Commands.SaveToDevice.Text,
					retCode,
					msg.Text,
					MessageBoxButton.OK,
					MessageBoxImage.Information
				);

				return;
			}

			DeviceManager.LogError(
				dd,
				new EnJpText($"\"{fpSave?.FullPath}\" save failed.", $"「{fpSave?.FullPath}」の保存に失敗しました。"),
				ProjectManager.GetFailMessage(retCode)
			);
			ProjectManager.InformUserAboutFailureOrSuccess(
				Commands.SaveToDevice.Text,
				retCode,
				null,
				MessageBoxButton.OK,
				MessageBoxImage.None
			);
		}


		/// <summary>
		/// Marks compilation as finished, reshows the window in the taskbar, and optionally
		/// auto-copies a valid program to the device.
		/// </summary>
		protected void CompileFinished()
		{
			compileFinished_ = true;

			// While closing, only the flag is set and the window is not reshown.
			if(isClosing_ || IsClosed) return;

			Hide();
			this.ShowInTaskbar = true;

			if((mp_?.MPLines_ != null) && (mp_.MPLines_.Count > 0))
			{
				btnSaveAs.Visibility = Visibility.Visible;
				Show();
				// Auto-copy needs a valid program, an executable Save To Device and the auto-copy
				// setting.
				if(mp_.IsProgramValid && Commands.SaveToDevice.CanExecute(this, this) && Properties.Settings.Default.IsAutoCopyToPLCIfValid)
				{
					Commands.SaveToDevice.Execute(this, this);
				}
			}
			else
			{
				Show();
			}
        }

		
		/// <summary>
		/// Reports a completed write that could not be verified, as a warning with OK_FALSE.
		/// </summary>
		private void warn_file_transfered_but_not_checked(IDeviceDataReadOnly dd, string filename)
		{
			var msg = new EnJpText($"\"{filename}\": File transfered, but not checked.", $"「{filename}」: ファイルは転送されましたが、チェックされていません。");
			DeviceManager.LogWarning(dd, msg);
			ProjectManager.InformUserAboutFailureOrSuccess(
				string.Format("{0} -> SmartPLC", filename),
				RetCode.OK_FALSE,
				msg.Text,
				MessageBoxButton.OK,
				MessageBoxImage.Warning
			);
		}

		/// <summary>
		/// Logs and reports a write whose verifying read failed or did not match, using the given
		/// code.
		/// </summary>
		private void err_file_transfered_but_check_has_failed(IDeviceDataReadOnly dd, string filename, RetCode retCode)
		{
			var msg = new EnJpText($"\"{filename}\": File transferred, but a checking read has failed.", $"「{filename}」:ファイルが転送されましたが、読み取りのチェックに失敗しました。");
			DeviceManager.LogError(dd, msg, ProjectManager.GetFailMessage(retCode));
			ProjectManager.InformUserAboutFailureOrSuccess(
				string.Format("{0} <-> SmartPLC", filename),
				retCode,
				msg.Text,
				MessageBoxButton.OK,
				MessageBoxImage.None
			);
		}
	}


	/// <summary>
	/// Binding whose source is the application settings in two-way mode, so a control bound by a
	/// settings path both shows and updates that setting.
	/// </summary>
	public class SBExtension : System.Windows.Data.Binding
	{
		public SBExtension()
		{
			Source = Settings.Default;
			Mode = System.Windows.Data.BindingMode.TwoWay;
		}

		public SBExtension(string path) : base(path)
		{
			Source = Settings.Default;
			Mode = System.Windows.Data.BindingMode.TwoWay;
		}
	}
}
