/*
 * Represents a keyboard shortcut as a WPF Key plus Ctrl, Alt and Shift flags, built from Windows
 * Forms key data, from a WPF KeyEventArgs or from explicit values. The fields are set only during
 * construction, so the hash is computed once there. Equals can compare either another shortcut or
 * a live KeyEventArgs directly. ToString produces a display label; the collection classes join
 * those labels into one line, and the read-only one delegates to the collection it wraps.
 */
namespace UTILS
{
    using System.Collections.ObjectModel;
    using System.Text;
    using System.Windows.Input;

    public class KeyShortcut
    {
        // ?--Constructors---
        private KeyShortcut() { }
        public KeyShortcut(Key key, bool shift = false, bool alt = false, bool ctrl = false)
        {
            key_ = key;
            shift_ = shift;
            ctrl_ = ctrl;
            alt_ = alt;
            // Must run after every field is set, because GetHashCode returns hash_ and it is never
            // recalculated.
            countHashCode();
        }

        // the v1 program (Windows Forms keys); Mono has no KeyInterop.KeyFromVirtualKey, so the key is taken by its name
        public KeyShortcut(System.Windows.Forms.Keys key, bool shift, bool alt, bool ctrl)
            : this(System.Enum.TryParse((key & System.Windows.Forms.Keys.KeyCode).ToString(), out Key k) ? k : Key.None, shift, alt, ctrl)
        {
        }

        // ?--CLASS_METHODS!---
        public static KeyShortcut getShortcut(System.Windows.Forms.Keys keyData)
        {
            // Splits the Windows Forms value: masking with KeyCode keeps only the key, and each
            // modifier bit becomes a flag. Example: Keys.Control | Keys.S gives key S with only
            // ctrl set.
            return new KeyShortcut(keyData & System.Windows.Forms.Keys.KeyCode,
                (keyData & System.Windows.Forms.Keys.Shift) != 0,
                (keyData & System.Windows.Forms.Keys.Alt) != 0,
                (keyData & System.Windows.Forms.Keys.Control) != 0);
        }
        public static KeyShortcut getShortcut(KeyEventArgs kea)
        {
            KeyboardDevice kd = kea.KeyboardDevice;
            if (null == kd)
            {
                return null;
            }
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so this
            // picks the real key; Alt+F then matches a shortcut stored as F with alt.
            return new KeyShortcut(
                kea.Key == Key.System ? kea.SystemKey : kea.Key,
                kd.Modifiers.HasFlag(ModifierKeys.Shift),
                kd.Modifiers.HasFlag(ModifierKeys.Alt),
                kd.Modifiers.HasFlag(ModifierKeys.Control)
                );
        }

        // ?--PUBLIC_METHODS!---
        public override bool Equals(object obj) // type: ctrl + alt + shift + key(pressed or not)
        {
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            KeyShortcut ks = obj as KeyShortcut;
            if (null != ks)
            {
                if (alt_ != ks.alt_) { return false; }
                if (ctrl_ != ks.ctrl_) { return false; }
                if (shift_ != ks.shift_) { return false; }
                if (key_ != ks.key_) { return false; }
                return true;
            }
            // Anything that is not a KeyShortcut falls through here, so a shortcut can be compared
            // directly with a KeyEventArgs; a null obj gives false.
            return equalsKeyEventArgs(obj);
        }
        // kept apart from Equals: KeyEventArgs is WPF (PresentationCore), which is loaded only when this runs
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool equalsKeyEventArgs(object obj)
        {
            KeyEventArgs kArgs = obj as KeyEventArgs;
            if (null != kArgs)
            {
                KeyboardDevice kDev = kArgs.KeyboardDevice;
                if (null == kDev) { return false; }
                if (alt_ != kDev.Modifiers.HasFlag(ModifierKeys.Alt)) { return false; }
                if (ctrl_ != kDev.Modifiers.HasFlag(ModifierKeys.Control)) { return false; }
                if (shift_ != kDev.Modifiers.HasFlag(ModifierKeys.Shift)) { return false; }
                // Resolves Key.System the same way getShortcut does, so a shortcut built from an
                // event matches that same event.
                if (key_ != (kArgs.Key == Key.System ? kArgs.SystemKey : kArgs.Key)) { return false; }
                return true;
            }
            return false;
        }
        public override int GetHashCode()
        {
            return hash_;
        }
        public override string ToString()
        {
            string ss = "";
            if (ctrl_) { ss += "Ctrl + "; }
            if (alt_) { ss += "Alt + "; }
            if (shift_) { ss += "Shift + "; }
            // D0 to D9 are consecutive in the enum, so the offset from D0 added to '0' yields the
            // digit: D7 gives '7', shown as e.g. Ctrl + 7.
            if (Key.D0 <= Key_ && Key_ <= Key.D9)
            {
                return ss + ((char)(Key_ - Key.D0 + '0')).ToString();
            }
            else if (Key_ == Key.Return)
            {
                return ss + "Enter";
            }
            else if (Key_ == Key.OemMinus)
            {
                return ss + "ハイフン";
            }
            else if (Key_ == Key.OemPlus)
            {
                return ss + "プラス";
            }
            else if (Key_ == Key.Add)
            {
                return ss + "加算";
            }
            else if (Key_ == Key.Subtract)
            {
                return ss + "減算";
            }
            return ss + Key_.ToString();
        }

        // ?--ACCESSORS---
        public bool Alt_ { get { return alt_; } }
        public bool Ctrl_ { get { return ctrl_; } }
        public bool Shift_ { get { return shift_; } }
        public Key Key_ { get { return key_; } }

        // ?--PRIVATE_METHODS!---
        private void countHashCode()
        {
            // Each flag adds one of two values: ctrl 0 or 1, alt 2 or 4, shift 8 or 16. The eight
            // combinations give distinct sums from 10 to 21, all below 32, so they never overlap
            // the key term. Example: Ctrl+Shift without Alt gives 0 + 4 + 8 = 12.
            hash_ = (ctrl_ ? 0 : 1) + (alt_ ? 2 : 4) + (shift_ ? 8 : 16) + 32 * (int)key_;
        }

        // ?--FIELDS!---
        private bool alt_;
        private bool ctrl_;
        private bool shift_;
        private Key key_;
        private int hash_;
    }

    public class KeyShortcutCollection : Collection<KeyShortcut>
    {
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            bool wasFirst = false;
            foreach (var ks in this)
            {
                // Null entries are skipped and the separator goes only between real entries,
                // giving e.g. [Ctrl + S], [F5].
                if (null == ks) { continue; }
                if (wasFirst)
                {
                    sb.Append(", ");
                }
                else
                {
                    wasFirst = true;
                }
                sb.Append(string.Format("[{0}]", ks));
            }
            return sb.ToString();
        }
        public ReadOnlyKeyShortcutCollection AsReadOnly()
        {
            return new ReadOnlyKeyShortcutCollection(this);
        }
    }

    public class ReadOnlyKeyShortcutCollection : ReadOnlyCollection<KeyShortcut>
    {
        public ReadOnlyKeyShortcutCollection(System.Collections.Generic.IList<KeyShortcut> ksc)
            : base(ksc)
        { }

        public override string ToString()
        {
            // Items is the wrapped list; when it is a KeyShortcutCollection its joined labels are
            // used, otherwise the default type-name text.
            KeyShortcutCollection ksc = Items as KeyShortcutCollection;
            if (null == ksc)
            {
                return base.ToString();
            }
            return ksc.ToString();
        }
    }

}
