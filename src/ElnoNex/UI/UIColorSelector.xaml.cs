/*
 * A color picker control that keeps one ARGB color in SelectedColor_ and mirrors it into a brush
 * property and four channel sliders. Setting SelectedColor_ runs its change callback, which builds
 * a new brush and pushes the channels into the sliders through UpdateSliders. Moving a slider
 * writes back a color with only that channel replaced. isColorChange_ stops the sliders' own value
 * changes from feeding back into the color. Button clicks, the Return key and focus changes set
 * IsPopupOpen_, whose callback opens or closes colorEditorPopup; isButtonClick_ keeps focus
 * changes caused by a click from overriding the state that click chose.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using UTILS;

namespace ElnoNex.UI
{
    /// <summary>
    /// Interaction logic for UIColorSelector.xaml
    /// </summary>
    public partial class UIColorSelector : UIUserControl
    {
        /// <summary>
        /// Starts true, so slider events raised during InitializeComponent are ignored. The
        /// constructor's UpdateSliders call leaves it false.
        /// </summary>
        bool isColorChange_ = true;
        /// <summary>
        /// True only while bEditedColorOrOK_Click runs, so
        /// colorEditorPopup_IsKeyboardFocusWithinChanged leaves IsPopupOpen_ alone during a click.
        /// </summary>
        bool isButtonClick_ = false;
        
        /// <summary>
        /// Holds the brush form of the selected color, which the SelectedColor_ callback replaces
        /// with a new brush. Setting this property directly changes neither SelectedColor_ nor the
        /// sliders.
        /// </summary>
        public static readonly DependencyProperty SelectedColorBrush_Property =
            DependencyProperty.Register(
                  "SelectedColorBrush_",
                  typeof(SolidColorBrush),
                  typeof(UIColorSelector),
                  new PropertyMetadata(new SolidColorBrush(Colors.White)));
        /// <summary>
        /// Gets or sets current color represented as SolidColorBrush
        /// </summary>
        public SolidColorBrush SelectedColorBrush_
        {
            get { return (SolidColorBrush)GetValue(SelectedColorBrush_Property); }
            set { SetValue(SelectedColorBrush_Property, value); }
        }

        /// <summary>
        /// WPF runs the callback only when the value really changes. That is why assigning the
        /// default white in the constructor does not refresh the sliders by itself.
        /// </summary>
        public static readonly DependencyProperty SelectedColor_Property =
            DependencyProperty.Register(
                  "SelectedColor_",
                  typeof(Color),
                  typeof(UIColorSelector),
                  new PropertyMetadata(Colors.White, 
                       new PropertyChangedCallback((DependencyObject d, DependencyPropertyChangedEventArgs e) => 
                       {
                           UIColorSelector curCtrl = d as UIColorSelector;
                           if (curCtrl == null) return;

                           if (e.Property != SelectedColor_Property || e.NewValue == null) return;

                           Color col = (Color)e.NewValue;
                           // A new brush is made for every change, so the brush never changes in
                           // place.
                           curCtrl.SelectedColorBrush_ = new SolidColorBrush(col);
                           curCtrl.UpdateSliders(col);
                       })));
        public Color SelectedColor_
        {
            get
            {
                return (Color)GetValue(SelectedColor_Property);
            }
            set
            {
                SetValue(SelectedColor_Property, value);
            }
        }

        public static readonly DependencyProperty MainButtonControlTemplate_Property =
            DependencyProperty.Register(
                  "MainButtonControlTemplate_",
                  typeof(ControlTemplate),
                  typeof(UIColorSelector),
                  new PropertyMetadata(null));
        public ControlTemplate MainButtonControlTemplate_
        {
            get { return (ControlTemplate)GetValue(MainButtonControlTemplate_Property); }
            set { SetValue(MainButtonControlTemplate_Property, value); }
        }

        /// <summary>
        /// Only this property drives colorEditorPopup.IsOpen. The popup's own focus state flows
        /// back through colorEditorPopup_IsKeyboardFocusWithinChanged.
        /// </summary>
        public static readonly DependencyProperty IsPopupOpen_Property =
            DependencyProperty.Register(
                  "IsPopupOpen_",
                  typeof(bool),
                  typeof(UIColorSelector),
                  new PropertyMetadata(false, 
                       new PropertyChangedCallback((DependencyObject d, DependencyPropertyChangedEventArgs e) => 
                       {
                           UIColorSelector curCtrl = d as UIColorSelector;
                           if (curCtrl == null) return;

                            if (e.Property != IsPopupOpen_Property || e.NewValue == null) return;

                            curCtrl.colorEditorPopup.IsOpen = (bool)e.NewValue;
                       })));
        public bool IsPopupOpen_
        {
            get { return (bool)GetValue(IsPopupOpen_Property); }
            set { SetValue(IsPopupOpen_Property, value); }
        }

        public UIColorSelector()
        {
            InitializeComponent();

            MainButtonControlTemplate_ = (ControlTemplate)Resources["colorButton"];

            cmbColors.ItemsSource = Utils.dictionaryOfColors;
            cmbSystemColors.ItemsSource = Utils.dictionaryOfSystemColors;

            // This equals the default, so no callback fires. UpdateSliders is called directly to
            // sync the sliders and clear isColorChange_.
            SelectedColor_ = Colors.White;
            UpdateSliders(SelectedColor_);
        }
        /// <summary>
        /// Shared by the edit button, the OK button and Return on any button (through
        /// Button_KeyDown). btnEditedColor always opens the popup, btnOK always closes it, and any
        /// other sender toggles it.
        /// </summary>
        void bEditedColorOrOK_Click(object sender, RoutedEventArgs e)
        {
            isButtonClick_ = true;
            bool open = false;

            if (sender == btnEditedColor) open = true;
            else if (sender == btnOK) open = false;
            else open = !IsPopupOpen_;

            if (open)
            {
                IsPopupOpen_ = true;

                selectTxtEditColorIfPopupOpen();
            }
            else
            {
                // Focus leaves the popup here and raises the focus-within handler. isButtonClick_
                // makes that handler return early, so the explicit close below decides the result.
                btnEditedColor.Focus();
                Keyboard.Focus(btnEditedColor);

                IsPopupOpen_ = false;
            }
            isButtonClick_ = false;
        }
        /// <summary>
        /// Builds the new color from the current one with only the moved slider's channel replaced.
        /// For example, #FF102030 with sliderG at 200 gives #FF10C830. The (byte) cast drops
        /// fractions, so 127.8 becomes 127. The new SelectedColor_ re-enters UpdateSliders, which
        /// guards against a loop.
        /// </summary>
        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (isColorChange_) return;

            Color col = SelectedColor_;
            if (sender == sliderA)
                SelectedColor_ = Color.FromArgb((byte)sliderA.Value, col.R, col.G, col.B);
            else if (sender == sliderR)
                SelectedColor_ = Color.FromArgb(col.A, (byte)sliderR.Value, col.G, col.B);
            else if (sender == sliderG)
                SelectedColor_ = Color.FromArgb(col.A, col.R, (byte)sliderG.Value, col.B);
            else if (sender == sliderB)
                SelectedColor_ = Color.FromArgb(col.A, col.R, col.G, (byte)sliderB.Value);
        }
        /// <summary>
        /// When the control gets focus while the popup is closed, focus is sent to btnEditedColor
        /// so that Return opens the editor.
        /// </summary>
        private void colorSelector_GotFocus(object sender, RoutedEventArgs e)
        {
            if (colorEditorPopup.IsOpen) return;

            btnEditedColor.Focus();
            Keyboard.Focus(btnEditedColor);
        }
        /// <summary>
        /// Return on any Button is routed to the click handler and marked handled, so it does not
        /// bubble further.
        /// </summary>
        private void Button_KeyDown(object sender, KeyEventArgs e)
        {
            if (!(sender is Button)) return;

            if (e.Key == Key.Return)
            {
                bEditedColorOrOK_Click(sender, e);
                e.Handled = true;
            }
        }
        /// <summary>
        /// Return in the text box only moves focus to btnOK. The popup stays open until btnOK is
        /// activated.
        /// </summary>
        private void txtEditColor_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                btnOK.Focus();
                Keyboard.Focus(btnOK);
                e.Handled = true;
            }
        }
        /// <summary>
        /// Keeps the popup open while it holds keyboard focus or has the mouse over it, and closes
        /// it otherwise.
        /// </summary>
        private void colorEditorPopup_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (isButtonClick_) return;

            IsPopupOpen_ = colorEditorPopup.IsKeyboardFocusWithin || colorEditorPopup.IsMouseOver;
        }
        /// <summary>
        /// The mouse down is marked handled so it stops here after focusing and selecting the text
        /// box.
        /// </summary>
        private void borderPickColor_MouseDown(object sender, MouseButtonEventArgs e)
        {
            selectTxtEditColorIfPopupOpen();
            e.Handled = true;
        }
        /// <summary>
        /// Does nothing while the popup is closed.
        /// </summary>
        void selectTxtEditColorIfPopupOpen()
        {
            if (IsPopupOpen_)
            {
                txtEditColor.SelectAll();
                txtEditColor.Focus();
                Keyboard.Focus(txtEditColor);
            }
        }
        /// <summary>
        /// isColorChange_ wraps all four assignments. Without it, setting sliderA first would write
        /// back a color built from the old R, G and B before the other sliders were updated.
        /// </summary>
        void UpdateSliders(Color c)
        {
            isColorChange_ = true;
            sliderA.Value = c.A;
            sliderR.Value = c.R;
            sliderG.Value = c.G;
            sliderB.Value = c.B;
            isColorChange_ = false;
        }
    }
}
