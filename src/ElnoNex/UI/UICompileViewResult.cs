/*
 * A view that compiles a PLC mnemonic program from a ladder, mnemonic text lines or an instruction
 * memory array, then shows the program text and its errors. Each public StartCompilation overload
 * stores its source and source type under padlock_. The protected StartCompilation then shows the
 * compiling panel and queues the real work on the application dispatcher at Background priority.
 * That queued work picks a compiler by TypeOfCompileSource and fills the viewer in
 * CompileResultOperations. CompileFinished_NoLock then sizes the panes and restores the cursor,
 * and Compiling_Finished is raised outside the lock. SetCompileResult shows an already compiled
 * program through the same steps, synchronously.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using UTILS;

namespace ElnoNex.UI
{
    /// <summary>
    /// Interaction logic for UICompileViewResult.xaml
    /// </summary>
    public partial class UICompileViewResult : UserControl
    {
        /// <summary>
        /// mp is the current result and may be null when nothing was produced.
        /// </summary>
        public delegate void CompilingFinished(UICompileViewResult sender, PLC_MnemonicProgram mp);
        /// <summary>
        /// NONE is the default and the state after ClearCompiledProgram; no compile branch runs for
        /// it.
        /// </summary>
        public enum CompileSourceType
        {
            NONE,
            LADDER,
            MPTEXT,
            INSTRUCTION_MEMORY
        }

        /**********************************************************************************/
        #region PROPERTIES /**************************************************************/

        public static readonly DependencyProperty ColorScheme_Property =
            UISettingsDP.ColorScheme_Property.AddOwner(typeof(UICompileViewResult));

        /// <summary>
        /// A read-only dependency property, so only the private setter holding this key can change
        /// it.
        /// </summary>
        public static readonly DependencyPropertyKey TypeOfCompileSourcePropertyKey =
           DependencyProperty.RegisterReadOnly("TypeOfCompileSource"
            , typeof(CompileSourceType)
            , typeof(UICompileViewResult)
            , new FrameworkPropertyMetadata(CompileSourceType.NONE, FrameworkPropertyMetadataOptions.None)
            );
        public static readonly DependencyProperty TypeOfCompileSourceProperty = TypeOfCompileSourcePropertyKey.DependencyProperty;
        #endregion /***********************************************************************/

        #region FIELDS /******************************************************************/
        /// <summary>
        /// Guards the source fields, mp_ and TypeOfCompileSource between the public calls and the
        /// queued compile.
        /// </summary>
        protected readonly object padlock_ = new object();
        /// <summary>
        /// The same instance is handed to mpv, so a typeface change here reaches the viewer.
        /// </summary>
        protected UILSettings set_ = new UILSettings();
        /// <summary>
        /// Holds the last compiled or supplied program. It is null before the first result and
        /// after ClearCompiledProgram.
        /// </summary>
        protected PLC_MnemonicProgram mp_ = null;
        protected bool compileFinished_ = false;
        /// <summary>
        /// The three source fields are kept across calls. Recompile reuses whichever one matches
        /// TypeOfCompileSource, and older sources of other types are not cleared.
        /// </summary>
        protected UILadder uiLadder_;
        protected IReadOnlyList<string> mpText_;
        protected uint[] insMem_;
        protected string projectName_ = null;
        private Window window_ = null;
        #endregion /***********************************************************************/

        #region EVENTS /******************************************************************/
        public event CompilingFinished Compiling_Finished;
        #endregion /***********************************************************************/


        /**********************************************************************************/
        #region WND_INHERITED /************************************************************/
        public UICompileViewResult()
        {
            // The wait cursor is cleared in CompileFinished_NoLock once a result is shown.
            Mouse.OverrideCursor = Cursors.Wait;
            InitializeComponent();

            mpv.Settings = set_;

            // Subscribes first, then calls the handler once to apply the font already configured.
            SettingManager.FontFamilySourceMPE_Changed += SettingManager_FontFamilySourceMPE_Changed;
            SettingManager_FontFamilySourceMPE_Changed();

            // Copies the viewer's command bindings onto this control so those commands also
            // resolve when routed here.
            CommandBindings.AddRange(mpv.CommandBindings);
        }
        #endregion /***********************************************************************/


        /**********************************************************************************/
        #region PROPERTIES /***************************************************************/

        [System.ComponentModel.Description("ColorScheme used by my elements of the window")]
        [System.ComponentModel.Category("ColorScheme")]
        public UIColorScheme ColorScheme
        {
            get { return (UIColorScheme)GetValue(ColorScheme_Property); }
            set { SetValue(ColorScheme_Property, value); }
        }
        [System.ComponentModel.Description("Type of compile source (Read Only)")]
        [System.ComponentModel.Category("CompileViewResult")]
        public CompileSourceType TypeOfCompileSource
        {
            get { return (CompileSourceType)GetValue(TypeOfCompileSourceProperty); }
            private set { SetValue(TypeOfCompileSourcePropertyKey, value); }
        }
        #endregion /***********************************************************************/

        /**********************************************************************************/
        #region Public Functions /*********************************************************/
        public void StartCompilation(UILadder uil)
        {
            // The project name is read now, but the ladder itself is read from
            // uiLadder_.ProjectData.ldr only when the queued compile runs.
            lock (padlock_)
            {
                uiLadder_ = uil;
                TypeOfCompileSource = CompileSourceType.LADDER;
                projectName_ = uiLadder_?.ProjectData?.ProjectName;
                StartCompilation();
            }
        }
        public void StartCompilation(IReadOnlyList<string> mpText, string projectName)
        {
            lock (padlock_)
            {
                mpText_ = mpText;
                TypeOfCompileSource = CompileSourceType.MPTEXT;
                projectName_ = projectName;
                StartCompilation();
            }
        }
        public void StartCompilation(uint[] insMemory, string projectName)
        {
            lock (padlock_)
            {
                insMem_ = insMemory;
                TypeOfCompileSource = CompileSourceType.INSTRUCTION_MEMORY;
                // A null or empty name falls back to "smartPLC". The ladder and text overloads
                // keep whatever name they get.
                projectName_ = string.IsNullOrEmpty(projectName) ? "smartPLC" : projectName;
                StartCompilation();
            }
        }
        public void Recompile()
        {
            // Compiles the stored source again. With NONE, no branch compiles, but the finish
            // steps and the event still run with the current mp_.
            lock (padlock_)
            {
                StartCompilation();
            }
        }
        public void SetCompileResult(PLC_MnemonicProgram mp, CompileSourceType typeOfCompileSource, string projectName)
        {
            // Unlike StartCompilation, nothing is queued: the finish steps and the event run right
            // away, after the lock is released. With LADDER, the error list is tied to whatever
            // uiLadder_ holds.
            lock (padlock_)
            {
                mp_ = mp;
                TypeOfCompileSource = typeOfCompileSource;
                projectName_ = string.IsNullOrEmpty(projectName) ? "smartPLC" : projectName;
                CompileResultOperations();
            }
            CompileFinished_NoLock();
            Compiling_Finished?.Invoke(this, mp_);
        }
        public void ClearCompiledProgram()
        {
            lock (padlock_)
            {
                // Clears the program and the viewer text. The error list and pane heights stay as
                // they were, because CompileFinished_NoLock is not called.
                mp_ = null;
                TypeOfCompileSource = CompileSourceType.NONE;
                CompileResultOperations();
            }
        }
        /// <summary>
        /// Returns silently when there is no program or no path was given. A failure to get the
        /// path is reported under the SaveAs title. A failed save is reported with the given title
        /// plus " - " and the SaveAs text, or, with no title, "&lt;mnemonic program text&gt;:
        /// &lt;project&gt; - &lt;SaveAs text&gt;". Success is not reported.
        /// </summary>
        public void Save(string title)
        {
            lock (padlock_)
            {
                if (mp_ == null) return;

                var fpFile = FileManager.FilePath.New(null, "program", ".txt");
                RetCode retC = FileManager.GetFilePath(enumFileDialog: true, filePath: ref fpFile,
                    user: null, description: EnumToString.GetText(MSG.MNEMONIC_PROGRAM));
                if (retC == RetCode.NO_PATH_GIVEN) return;

                if (retC != RetCode.OK)
                {
                    ProjectManager.InformUserAboutFailureOrSuccess(Commands.SaveAs.Text, retC);
                    return;
                }

                retC = FileManager.Save(fpFile, mp_.SaveMPtoBinStreamForceInvalid);
                if (retC != RetCode.OK)
                {
                    title = string.IsNullOrEmpty(title) ? string.Format("{0}: {1} - {2}"
                            , EnumToString.GetText(MSG.MNEMONIC_PROGRAM), projectName_, Commands.SaveAs.Text)
                        : string.Format("{0} - {1}", title, Commands.SaveAs.Text);
                    ProjectManager.InformUserAboutFailureOrSuccess(title, retC);
                }
            }
        }
        /// <summary>
        /// Unlike CopySelectedText, this does not take the lock.
        /// </summary>
        public void SelectAll() { mpv.SelectAll(); }
        public void CopySelectedText()
        {
            lock (padlock_)
            {
                mpv.CopySelectedText();
            }
        }
        /// <summary>
        /// Read without the lock; may be null.
        /// </summary>
        public PLC_MnemonicProgram GetProgram() { return mp_; }
        #endregion /***********************************************************************/


        /**********************************************************************************/
        #region Events /*******************************************************************/
        private void uc_Loaded(object sender, RoutedEventArgs e)
        {
            // The Closed handler only removes its own subscription from the captured window.
            window_ = Window.GetWindow(this);
            if (window_ != null)
            {
                window_.Closed += Window__Closed;
            }
        }
        private void Window__Closed(object sender, EventArgs e)
        {
            if (window_ != null)
            {
                window_.Closed -= Window__Closed;
            }
        }
        /// <summary>
        /// Applies the configured font as a normal style, weight and stretch typeface. A blank
        /// setting keeps the current typeface.
        /// </summary>
        private void SettingManager_FontFamilySourceMPE_Changed()
        {
            if (string.IsNullOrWhiteSpace(SettingManager.FontFamilySourceMPE)) return;
            var fontFamily = new FontFamily(SettingManager.FontFamilySourceMPE);
            if (fontFamily == null) return;
            var typeface = new Typeface(fontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            if (typeface == null) return;
            set_.FontMonoTypeface_ = typeface;
        }
        #endregion /***********************************************************************/


        /**********************************************************************************/
        #region PROTECTED /****************************************************************/

        protected void StartCompilation()
        {
            // The panels switch at once. Because the compile is queued at Background priority, the
            // compiling text can render before the compile runs.
            compileFinished_ = false;
            tbCompiling.Visibility = Visibility.Visible;
            grResult.Visibility = Visibility.Collapsed;
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                (DispatcherOperationCallback)delegate (object x)
                {
                    // The source fields are read when this runs, not when it was queued. If
                    // StartCompilation is called again before it runs, this compiles the newer
                    // source, and every queued call compiles and raises the event.
                    lock (padlock_)
                    {
                        if (TypeOfCompileSource == CompileSourceType.MPTEXT)
                        {
                            CompileMPText(mpText_);
                        }
                        else if (TypeOfCompileSource == CompileSourceType.LADDER)
                        {
                            CompileLadder(uiLadder_?.ProjectData?.ldr);
                        }
                        else if (TypeOfCompileSource == CompileSourceType.INSTRUCTION_MEMORY)
                        {
                            CompileInstructionMemory(insMem_);
                        }
                        CompileFinished_NoLock();
                    }
                    // Raised after the lock is released, with whatever mp_ holds then.
                    Compiling_Finished?.Invoke(this, mp_);
                    return null;
                }, null);
        }
        protected void CompileLadder(Ladder ldr)
        {
            // The index converter exists only when there is a ladder. It maps each index the
            // compiler passes through ldr.GetAllRungIdxFromBRIdx.
            Func<int, int> convBRIdx2RIdx = ldr == null ? null : new Func<int, int>(delegate (int brIdx)
            {
                return ldr.GetAllRungIdxFromBRIdx(brIdx);
            });
            mp_ = PLC_MnemonicProgram.CompileFromLadder(ldr,
                new PLC_MnemonicProgram.MPSettings(projectName_, convertBRtoAR: convBRIdx2RIdx));
            CompileResultOperations();
        }
        protected void CompileMPText(IReadOnlyList<string> mpText)
        {
            mp_ = PLC_MnemonicProgram.CompileFromUTF16TextLines(mpText,
                new PLC_MnemonicProgram.MPSettings(projectName_));
            CompileResultOperations();
        }
        protected void CompileInstructionMemory(uint[] insMemory)
        {
            mp_ = PLC_MnemonicProgram.CompileFromInsMemory(insMemory,
                new PLC_MnemonicProgram.MPSettings(projectName_));
            CompileResultOperations();
        }
        protected void CompileResultOperations()
        {
            // A missing or empty program clears the viewer text.
            if (mp_?.MPLines_ == null || mp_.MPLines_.Count < 1)
            {
                mpv.MPTextUTF16_ = null;
                return;
            }

            // The capacity has one extra slot for the trailing empty line added below.
            var lToShow = new List<string>(mp_.MPLines_.Count + 1);
            foreach (var line in mp_.MPLines_)
            {
                lToShow.Add(line?.TextUTF16);
            }
            // Makes the text end with an empty line. For example, ["LD X0", "OUT Y0"] becomes
            // three lines ending with "". A list whose last line is already empty or null is left
            // as it is.
            if (lToShow.Count < 1 || !string.IsNullOrEmpty(lToShow.Last())) lToShow.Add("");

            mpv.MPTextUTF16_ = lToShow;
            mpv.InvalidateVisual();
        }
        /// <summary>
        /// Does not lock by itself. StartCompilation calls it inside the lock, and SetCompileResult
        /// calls it after releasing the lock.
        /// </summary>
        protected void CompileFinished_NoLock()
        {
            compileFinished_ = true;
            // Ladder errors are tied to the ladder, and errors from any other source to the text
            // viewer.
            if (TypeOfCompileSource == CompileSourceType.LADDER)
            {
                uiErrorList.UpdateErrors(uiLadder_, mp_?.ErrorList_);
            }
            else
            {
                uiErrorList.UpdateErrors(mpv, mp_?.ErrorList_);
            }
            tbCompiling.Visibility = Visibility.Collapsed;
            grResult.Visibility = Visibility.Visible;
            int errorCount; if (mp_?.ErrorList_?.Count == null) errorCount = 0; else errorCount = mp_.ErrorList_.Count;
            // The errors pane and the program pane share height in the ratio of their star values.
            // A zero star gives a pane no height, so an empty list or program hides its pane.
            if (errorCount < 1)
            {
                grdErrors.Height = new GridLength(0, GridUnitType.Star);
            }
            else
            {
                // This is errorCount passed through Limit(0, 8) plus 2. The program pane below
                // uses the line count through Limit(0, 9) plus 1.
                grdErrors.Height = new GridLength(errorCount.Limit(0, 8) + 2, GridUnitType.Star);
            }
            if (mp_?.MPLines_ == null || mp_.MPLines_.Count < 1)
            {
                grdMPViewer.Height = new GridLength(0, GridUnitType.Star);
            }
            else
            {
                grdMPViewer.Height = new GridLength(mp_.MPLines_.Count.Limit(0, 9) + 1, GridUnitType.Star);
            }
            // Restores the cursor set to Wait in the constructor.
            Mouse.OverrideCursor = null;
        }
        #endregion /***********************************************************************/
    }
}
