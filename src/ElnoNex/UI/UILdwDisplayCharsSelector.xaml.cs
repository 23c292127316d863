/*
 * Lets the user build a display string by picking characters from a 16×16 grid of character codes
 * 0x00–0xFF, then returns the result as an int in DataValue_. DataValue_ is bound two-way through
 * a converter to the plcDisplay control's TextDataToDisplay_, so setting DataValue_ fills the
 * display and every edit flows back at once. The grid's current cell sets actualChar_. Enter, or a
 * mouse press and release on the same character, appends that character through CharActivate, and
 * Delete or Backspace removes the last one. OK and Cancel close the window and set DialogResult
 * only when it is shown modally.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace ElnoNex.UI
{
    public partial class UILdwDisplayCharsSelector : UIWindow
    {
        /// <summary>
        /// Data Value -> value representing selected characters.
        /// </summary>
        [Description("Data Value -> value representing selected characters.")]
        [Category("Ladder")]
        public int DataValue_
        {
            get => (int)GetValue(DataValue_Property);
            set => SetValue(DataValue_Property, value);
        }

        /// <summary>
        /// Defaults to 0; the constructor binds it to the display text, so it is normally changed
        /// through that binding rather than read directly.
        /// </summary>
        public static readonly DependencyProperty
                              DataValue_Property =
                              DependencyProperty.Register("DataValue_",
                                                 typeof(int),
                                                 typeof(UILdwDisplayCharsSelector),
                                                 new FrameworkPropertyMetadata((int)0,
                                                      FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// startChar_ holds the character current when a mouse press began, and actualChar_ the one
        /// under the grid's current cell; both keep 'w' until a cell change replaces them.
        /// </summary>
        protected char startChar_ = 'w';
        protected char actualChar_ = 'w';

        /// <summary>
        /// Set by dw_LostFocus so dgCharacter_GotFocus can tell focus returning from a cell apart
        /// from focus arriving from elsewhere.
        /// </summary>
        protected bool dataGridCellHadFocus_;
        /// <summary>
        /// Goes to START on mouse down, to RUN on the first cell change during that press, and to
        /// END on mouse up.
        /// </summary>
        protected OperationState selectingCharState_;

        protected UILdwDisplayCharsSelector() : base()
        {
            // Must run first: plcDisplay, dgCharacter and the resources used below come from the
            // XAML.
            InitializeComponent();

            title_ = new UTILS.EnJpText("ALRATO Ladder - Select Display Characters", "ALRATO Ladder - 表示文字を選択");
            Title = title_.Text;

            CommandBindings.Add(new CommandBinding(InternalCommands.CommandOK, CommandOK_Executed, Command_CanExecuteTrue));
            CommandBindings.Add(new CommandBinding(InternalCommands.CommandCancel, CommandCancel_Executed, Command_CanExecuteTrue));
            CommandBindings.Add(new CommandBinding(Commands.Delete, CommandDelete_Executed, (s, ce) =>
            {
                // A null text gives a null comparison, which is false, so Delete is disabled until
                // at least one character exists.
                ce.CanExecute = plcDisplay.TextDataToDisplay_?.Length > 0;
            }));

            initDataGrid();
            Binding textDataToDisplayBinding = new Binding("TextDataToDisplay_")
            {
                Source = plcDisplay,
                Converter = Resources["smartPLCDisplayCodeStringToIntConverter"] as SmartPLCDisplayCodeStringToIntConverter,
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            };
            // After this, assigning DataValue_ (as the public constructor does) pushes the
            // converted value into the display, and each text change writes DataValue_ back
            // immediately.
            SetBinding(DataValue_Property, textDataToDisplayBinding);
        }

        public UILdwDisplayCharsSelector(int charData, int maxChar = -1) : this()
        {
            DataValue_ = charData;

            // Only positive limits are applied; the default -1 leaves the display's own maximum in
            // place.
            if (maxChar > 0)
            {
                plcDisplay.TextDisplayMaxChars_ = maxChar;
            }
        }

        public override UIWindowType WindowType
        {
            get => UIWindowType.DISPLAY_CHARS_SELECTOR;
        }

        private void dgCharacter_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            //
            // Use Ctrl-Enter instead of Enter
            //
            if (e.Key == Key.Return && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                if (InternalCommands.CommandOK.CanExecute(null, this))
                {
                    InternalCommands.CommandOK.Execute(null, this);
                }
                return;
            }

            if (e.Key == Key.Return && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                CharActivate(actualChar_);
                return;
            }

            if (e.Key == Key.Delete || e.Key == Key.Back)
            {
                e.Handled = true;
                CharDelete();
                return;
            }

            if (e.Key == Key.Tab && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                btnOK.Focus();
                return;
            }

            if (e.Key == Key.Tab && e.KeyboardDevice.Modifiers == ModifierKeys.Shift)
            {
                e.Handled = true;
                btnCancel.Focus();
                return;
            }
        }

        /// <summary>
        /// Runs before the click changes the current cell, so startChar_ records the previously
        /// current character.
        /// </summary>
        private void dgCharacter_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            selectingCharState_ = OperationState.START;
            startChar_ = actualChar_;
        }

        private void dgCharacter_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A click on a new cell fires CurrentCellChanged while in START, which makes that cell
            // the start, so it matches on release and is appended; dragging onto another cell
            // changes actualChar_ but not startChar_, so nothing is appended.
            if (selectingCharState_ == OperationState.START || selectingCharState_ == OperationState.RUN)
            {
                if (actualChar_ == startChar_)
                {
                    CharActivate(actualChar_);
                }
            }
            selectingCharState_ = OperationState.END;
        }

        private void dgCharacter_CurrentCellChanged(object sender, EventArgs e)
        {
            DataGridCellInfo cell = dgCharacter.CurrentCell;

            // The untyped DataColumns store codes as strings, hence the parse; the offset of one
            // skips table column 0, which holds the row label. For example, row h=4, d=1 stores
            // "65", which becomes 'A'.
            string textCode = (cell.Item as DataRowView)?.Row?[cell.Column.DisplayIndex + 1] as string;

            if (!Int32.TryParse(textCode, out int intCode))
            {
                return;
            }

            char ch = (char)intCode;

            if (ch == 0xFFFF)
            {
                return;
            }

            // Codes 0 to 4 are appended as a space.
            if (ch < 5)
            {
                ch = ' ';
            }

            actualChar_ = ch;

            // The first cell reached during a press becomes the start character, so a plain click
            // compares equal on release.
            if (selectingCharState_ == OperationState.START)
            {
                startChar_ = actualChar_;
                selectingCharState_ = OperationState.RUN;
            }
        }

        private void dw_Loaded(object sender, RoutedEventArgs e)
        {
            FocusDataDridChracter();
        }

        private void dw_LostFocus(object sender, RoutedEventArgs e)
        {
            dataGridCellHadFocus_ = e.OriginalSource is DataGridCell;
        }

        private void dgCharacter_GotFocus(object sender, RoutedEventArgs e)
        {
            // Focus returning from a cell keeps the grid's current cell as it is.
            if (dataGridCellHadFocus_)
            {
                return;
            }

            DataGridCell cell = (e.OriginalSource as DataGridCell);
            if (dgCharacter.SelectedCells?.Count > 0)
            {
                DataGridCellInfo lastSelectedCellInfo = dgCharacter.SelectedCells[0];
                // If focus did not land on a selected cell, the current cell is moved back to the
                // first selected cell so keyboard input resumes there.
                if (cell == null || !cell.IsSelected)
                {
                    dgCharacter.CurrentCell = lastSelectedCellInfo;
                }
            }
        }

        private void Command_CanExecuteTrue(object sender, CanExecuteRoutedEventArgs ce)
        {
            ce.CanExecute = true;
        }

        private void CommandOK_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // DialogResult can only be set on a modal window; a modeless one is just closed.
            if (IsModal)
            {
                DialogResult = true;
            }
            Close();
        }

        private void CommandCancel_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (IsModal)
            {
                DialogResult = false;
            }
            Close();
        }

        private void CommandDelete_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            CharDelete();
        }

        /// <summary>
        /// 選択肢の初期化
        /// </summary>
        protected void initDataGrid()
        {
            // Builds a table of one label column "H" plus sixteen columns "00" to "0F", and
            // sixteen rows whose label is h*0x10 in hex; row h=0xA, column d=3 holds 163. Each
            // grid column shows its cell with the plcDisplayData template.
            DataTable dtCharacter = new DataTable();
            DataTemplate plcData = (DataTemplate)Resources["plcDisplayData"];

            dtCharacter.Columns.Add(new DataColumn("H"));

            for (int d = 0; d < 0x10; d++)
            {
                string columnName = d.ToString("X2");
                dtCharacter.Columns.Add(new DataColumn(columnName));

                DataGridTemplateColumn templateColumn = new DataGridTemplateColumn();
                templateColumn.Header = columnName;
                templateColumn.CellTemplate = plcData;
                dgCharacter.Columns.Add(templateColumn);
            }

            for (int h = 0; h < 0x10; h++)
            {
                DataRow newRow = dtCharacter.NewRow();
                newRow[0] = (h * 0x10).ToString("X2");

                for (int d = 0; d < 0x10; d++)
                {
                    newRow[d + 1] = h * 0x10 + d;
                }
                dtCharacter.Rows.Add(newRow);
            }
            dgCharacter.ItemsSource = dtCharacter.DefaultView;
        }

        protected void CharActivate(char ch)
        {
            // A null text plus the character gives a one-character string; the change flows to
            // DataValue_ through the binding.
            plcDisplay.TextDataToDisplay_ += ch.ToString();
        }

        protected void CharDelete()
        {
            if (plcDisplay.TextDataToDisplay_?.Length > 0)
            {
                // Removes only the last character; an empty or null text is left unchanged.
                plcDisplay.TextDataToDisplay_ = plcDisplay.TextDataToDisplay_.Substring(0, plcDisplay.TextDataToDisplay_.Length - 1);
            }
        }

        protected void FocusDataDridChracter()
        {
            Keyboard.Focus(dgCharacter);
            dgCharacter.Focus();

            // Makes the cell at row 7, column 7 both current and the only selected cell and
            // scrolls to it; if ItemsSource is not a DataView the lookup yields null and only
            // focus is set.
            DataRowView firstRow = (dgCharacter.ItemsSource as DataView)?[7];
            if (firstRow != null)
            {
                DataGridCellInfo dataGridCell = new DataGridCellInfo(firstRow, dgCharacter.Columns[7]);
                dgCharacter.CurrentCell = dataGridCell;
                dgCharacter.ScrollIntoView(firstRow);
                dgCharacter.SelectedCells.Clear();
                dgCharacter.SelectedCells.Add(dataGridCell);
            }
        }
    }
}
