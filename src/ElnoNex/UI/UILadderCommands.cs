/*
 * Defines, once in a static constructor, every ladder-editing command as a static read-only field.
 * The wiring and rung commands carry WPF key and mouse gestures. Each PLC instruction type gets
 * one insertion command with an icon and key shortcuts. After assigning every field, the
 * constructor reflects over the public static fields and collects each field typed exactly
 * CMDWithLadderIns into AllLadderInsCommands. That pass comes last, so it depends on every
 * instruction command above it already being assigned. Callers read the fields directly and share
 * the same instances.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows.Input;
using ElnoNex.UI;
using static ElnoNex.PLC_Instruction;
using UTILS;

namespace ElnoNex.UI
{
	/// <summary>
	/// ALRATO Ladder command class
	/// WPFメニューコマンドを実装して、コマンドの持たせるパラメーターをラッピングする役目を担当している
	/// </summary>
	public static class UILadderCommands
	{
		/// <summary>
		/// Read-only view over every public static field whose declared type is exactly
		/// CMDWithLadderIns, filled once at the end of the static constructor. The backing list is
		/// local to that constructor, so the view never changes afterwards.
		/// </summary>
		public static readonly ReadOnlyObservableCollection<CMDWithLadderIns> AllLadderInsCommands;

		/// <summary>
		/// Wiring and rung commands take WPF InputGestureCollection entries. The third KeyGesture
		/// argument is only the display string shown for the shortcut; it plays no part in matching
		/// keys.
		/// </summary>
		public static readonly CMD WireLeft;
		public static readonly CMDWithImage WireRight;
		public static readonly CMD WireUp;
		public static readonly CMD WireDown;
		public static readonly CMDWithImage WireDownSet;
		public static readonly CMDWithImage WireDownReset;
		public static readonly CMD SelectRungUp;
		public static readonly CMD SelectRungDown;
		public static readonly CMDWithImage DeleteRung;
		public static readonly CMDWithImage InsertBlockRung;
		public static readonly CMDWithImage InsertCommentRung;
		public static readonly CMDWithImage EditCommentRung;
		public static readonly CMDWithImage InsPallete;
		public static readonly CMD ContactABChange;

		/// <summary>
		/// Each instruction insertion command is built from an InsType, an icon path and a
		/// KeyShortcutCollection, and each is picked up by the reflection pass that fills
		/// AllLadderInsCommands.
		/// </summary>
		public static readonly CMDWithLadderIns CommandInsContactNO;
		public static readonly CMDWithLadderIns CommandInsContactNC;
		public static readonly CMDWithLadderIns CommandInsContactNOEdgeRaise;
		public static readonly CMDWithLadderIns CommandInsContactNCEdgeRaise;
		public static readonly CMDWithLadderIns CommandInsContactNOEdgeFall;
		public static readonly CMDWithLadderIns CommandInsContactNCEdgeFall;
		public static readonly CMDWithLadderIns CommandInsCounter;
		public static readonly CMDWithLadderIns CommandInsTimerTMR;
		public static readonly CMDWithLadderIns CommandInsTimerTMH;
		public static readonly CMDWithLadderIns CommandInsTimerTMS;
		public static readonly CMDWithLadderIns CommandInsTimerTMI;
		public static readonly CMDWithLadderIns CommandInsContactNOOutputRelay;
		public static readonly CMDWithLadderIns CommandInsContactNCOutputRelay;
		public static readonly CMDWithLadderIns CommandInsDIFU;
		public static readonly CMDWithLadderIns CommandInsDIFD;
		public static readonly CMDWithLadderIns CommandInsKEEP;
		public static readonly CMDWithLadderIns CommandInsSET;
		public static readonly CMDWithLadderIns CommandInsRES;
		public static readonly CMDWithLadderIns CommandInsLDA;
		public static readonly CMDWithLadderIns CommandInsSTA;
		public static readonly CMDWithLadderIns CommandInsMOV;
		public static readonly CMDWithLadderIns CommandInsCMP;
		public static readonly CMDWithLadderIns CommandInsINC;
		public static readonly CMDWithLadderIns CommandInsDEC;
		public static readonly CMDWithLadderIns CommandInsADD;
		public static readonly CMDWithLadderIns CommandInsSUB;
		public static readonly CMDWithLadderIns CommandInsMUL;
		public static readonly CMDWithLadderIns CommandInsDIV;
		public static readonly CMDWithLadderIns CommandInsPLS;
		public static readonly CMDWithLadderIns CommandInsJOG;
		public static readonly CMDWithLadderIns CommandInsEND;

		/// <summary>
		/// Carries no label text, only the Enter and left double-click gestures.
		/// </summary>
		public static readonly RoutedUICommand HiddenCommandEdit;

		/// <summary>
		/// Runs once before the first use of any static member, so every field below is assigned
		/// before callers can read it.
		/// </summary>
		static UILadderCommands()
		{
			// Each label holds English text and Japanese text in a single string, divided by the
			// U+001E control character.
			WireLeft = new CMD("Left horizontal line\u001E左側横線", "WireLeft", typeof(UILadderCommands),
				new InputGestureCollection() { new KeyGesture(Key.Left, ModifierKeys.Alt,"Alt + Left") });
			// CMDWithImage takes the icon path first; its other arguments match CMD. WireRight
			// answers to three gestures: F9, the hyphen-minus key and Alt+Right, which mirrors
			// WireLeft's Alt+Left.
			WireRight = new CMDWithImage("/ImagesAndIcons/icon32x32_HorizontalLine.png",
				"Horizontal line\u001E横線", "WireRight", typeof(UILadderCommands),
				new InputGestureCollection() {
					new KeyGesture(Key.F9,ModifierKeys.None,"F9")
					, new KeyGesture(Key.OemMinus,ModifierKeys.None
						, "Hyphen-minus\u001Eハイフン")
					, new KeyGesture(Key.Right,ModifierKeys.Alt,"Alt + Right")
				});
			WireUp = new CMD("Left vertical line up\u001E左上側縦線", "WireUp", typeof(UILadderCommands),
				 new InputGestureCollection() { new KeyGesture(Key.Up, ModifierKeys.Alt,"Alt + Up") });
			WireDown = new CMD("Left vertical line down\u001E左下側縦線", "WireDown", typeof(UILadderCommands),
				 new InputGestureCollection() { new KeyGesture(Key.Down, ModifierKeys.Alt,"Alt + Down") });
			// WireDownSet and WireDownReset share F6 and differ only by Shift.
			WireDownSet = new CMDWithImage("/ImagesAndIcons/icon32x32_VerticalLine.png",
				"Set left vertical line\u001E左側縦線", "WireDownSet", typeof(UILadderCommands),
				new InputGestureCollection() { new KeyGesture(Key.F6,ModifierKeys.None,"F6") });
			WireDownReset = new CMDWithImage("/ImagesAndIcons/icon32x32_VerticalLine_del.png",
				"Delete left vertical line\u001E左側縦線削除", "WireDownReset", typeof(UILadderCommands),
				new InputGestureCollection() { new KeyGesture(Key.F6, ModifierKeys.Shift,"Shift + F6") });
			// Ctrl+Shift with Up or Down is kept apart from the Alt+arrow gestures used by WireUp
			// and WireDown.
			SelectRungUp = new CMD("Select rung up\u001E上の行を複数選択", "SelectRungUp", typeof(UILadderCommands),
				 new InputGestureCollection() { new KeyGesture(Key.Up, ModifierKeys.Control | ModifierKeys.Shift,"Ctrl + Shift + Up") });
			SelectRungDown = new CMD("Select rung down\u001E下の行を複数選択", "SelectRungDown", typeof(UILadderCommands),
				 new InputGestureCollection() { new KeyGesture(Key.Down, ModifierKeys.Control | ModifierKeys.Shift,"Ctrl + Shift + Down") });
			DeleteRung = new CMDWithImage("/ImagesAndIcons/icon32x32_DeleteRung.png",
				"Delete rung\u001E１行削除", "DeleteRung", typeof(UILadderCommands),
				new InputGestureCollection() { new KeyGesture(Key.Delete,ModifierKeys.Shift,"Shift + Delete") });
			// Shift+Insert goes here, while Insert alone goes to InsertCommentRung.
			InsertBlockRung = new CMDWithImage("/ImagesAndIcons/icon32x32_InsertBlockRung.png",
				"Insert block rung\u001E１行挿入", "InsertBlockRung",
				typeof(UILadderCommands),
				new InputGestureCollection() { new KeyGesture(Key.Insert, ModifierKeys.Shift,"Shift + Insert") });
			InsertCommentRung = new CMDWithImage("/ImagesAndIcons/icon32x32_InsertCommentRung.png",
				"Insert comment rung\u001Eコメント行挿入", "InsertCommentRung",
				typeof(UILadderCommands),
				new InputGestureCollection() { new KeyGesture(Key.Insert, ModifierKeys.None, "Insert") });
			// These Enter and left double-click gestures are also given to InsPallete and
			// HiddenCommandEdit below.
			EditCommentRung = new CMDWithImage("/ImagesAndIcons/icon32x32_EditCommentRung.png",
				"Edit comment rung\u001Eコメント行編集", "EditCommentRung",
				typeof(UILadderCommands),
				new InputGestureCollection() { new KeyGesture(Key.Return, ModifierKeys.None,"Enter")
					,new MouseGesture(MouseAction.LeftDoubleClick )});
			InsPallete = new CMDWithImage("/ImagesAndIcons/icon32x32_Pallete.png",
				"Relay and Instruction palette\u001Eﾘﾚｰパレット表示", "InsPallete",
				typeof(UILadderCommands),
				new InputGestureCollection() {
					new KeyGesture(Key.Return, ModifierKeys.None,"Enter"), new MouseGesture(MouseAction.LeftDoubleClick) });
			// Tab with no modifiers is the only gesture for this command.
			ContactABChange = new CMD("Change contact A<->B (N.O <-> N.C)\u001E A-B接点変更", "ContactABChange",
				typeof(UILadderCommands), new InputGestureCollection() { new KeyGesture(Key.Tab,ModifierKeys.None,"Tab") });

			// KeyShortcut takes a key and three flags passed by position, and the last flag is
			// false in every shortcut here. No two instruction commands share the same key and
			// flag combination. For example, A alone maps to LD, A with the first flag to LDB, and
			// A with the second flag to ADD.
			CommandInsContactNO = new CMDWithLadderIns(
				InsType.LD, "/ImagesAndIcons/icon32x32_BLK_contactNO.png",
				"CommandInsContactNO", new KeyShortcutCollection() { new KeyShortcut(Key.A, false, false, false) },
				typeof(UILadderCommands));
			// LDB has two shortcuts: A with the first flag set, and plain B.
			CommandInsContactNC = new CMDWithLadderIns(
				InsType.LDB, "/ImagesAndIcons/icon32x32_BLK_contactNC.png",
				"CommandInsContactNC", new KeyShortcutCollection() { new KeyShortcut(Key.A, true, false, false), new KeyShortcut(Key.B, false, false, false) },
				typeof(UILadderCommands));

			// Construction order here differs from field declaration order. Nothing depends on it,
			// because only the reflection pass at the end reads these fields.
			CommandInsContactNOEdgeFall = new CMDWithLadderIns(
				InsType.LDF, "/ImagesAndIcons/icon32x32_BLK_contactNOEdgeDown.png",
				"CommandInsContactNOEdgeFall", new KeyShortcutCollection() { new KeyShortcut(Key.F, false, false, false) },
				typeof(UILadderCommands));
			CommandInsContactNCEdgeFall = new CMDWithLadderIns(
				InsType.LDFB, "/ImagesAndIcons/icon32x32_BLK_contactNCEdgeDown.png",
				"CommandInsContactNCEdgeFall", new KeyShortcutCollection() { new KeyShortcut(Key.F, true, false, false) },
				typeof(UILadderCommands));

			CommandInsContactNOEdgeRaise = new CMDWithLadderIns(
				InsType.LDP, "/ImagesAndIcons/icon32x32_BLK_contactNOEdgeUp.png", "CommandInsContactNOEdgeRaise",
				new KeyShortcutCollection() { new KeyShortcut(Key.P, false, false, false) },
				typeof(UILadderCommands));
			CommandInsContactNCEdgeRaise = new CMDWithLadderIns(
				InsType.LDPB, "/ImagesAndIcons/icon32x32_BLK_contactNCEdgeUp.png", "CommandInsContactNCEdgeRaise",
				new KeyShortcutCollection() { new KeyShortcut(Key.P, true, false, false) },
				typeof(UILadderCommands));

			// As with A, F and P, setting the first flag on O selects the NC variant.
			CommandInsContactNOOutputRelay = new CMDWithLadderIns(
				InsType.OUT, "/ImagesAndIcons/icon32x32_BLK_coil.png",
				"CommandInsContactNOOutputRelay", new KeyShortcutCollection() { new KeyShortcut(Key.O, false, false, false) },
				typeof(UILadderCommands));
			CommandInsContactNCOutputRelay = new CMDWithLadderIns(
				InsType.OUB, "/ImagesAndIcons/icon32x32_BLK_coilBar.png",
				"CommandInsContactNCOutputRelay", new KeyShortcutCollection() { new KeyShortcut(Key.O, true, false, false) },
				typeof(UILadderCommands));

			CommandInsCounter = new CMDWithLadderIns(
				InsType.CNT, "/ImagesAndIcons/icon32x32_BLK_counter.png",
				"CommandInsCounter", new KeyShortcutCollection() { new KeyShortcut(Key.C, false, false, false) },
				typeof(UILadderCommands));

			// The four timer types all use T and are told apart only by the first two flags: none
			// for TMR, first for TMH, second for TMS and both for TMI.
			CommandInsTimerTMR = new CMDWithLadderIns(
				InsType.TMR, "/ImagesAndIcons/icon32x32_BLK_TimerTMR.png",
				"CommandInsTimerTMR", new KeyShortcutCollection() { new KeyShortcut(Key.T, false, false, false) },
				typeof(UILadderCommands));
			CommandInsTimerTMH = new CMDWithLadderIns(
				InsType.TMH, "/ImagesAndIcons/icon32x32_BLK_TimerTMH.png",
				"CommandInsTimerTMH", new KeyShortcutCollection() { new KeyShortcut(Key.T, true, false, false) },
				typeof(UILadderCommands));
			CommandInsTimerTMS = new CMDWithLadderIns(
				InsType.TMS, "/ImagesAndIcons/icon32x32_BLK_TimerTMS.png",
				"CommandInsTimerTMS", new KeyShortcutCollection() { new KeyShortcut(Key.T, false, true, false) },
				typeof(UILadderCommands));
			CommandInsTimerTMI = new CMDWithLadderIns(
				InsType.TMI, "/ImagesAndIcons/icon32x32_BLK_TimerTMI.png",
				"CommandInsTimerTMI", new KeyShortcutCollection() { new KeyShortcut(Key.T, true, true, false) },
				typeof(UILadderCommands));

			// P with the second flag goes to PLS, kept apart from the contacts on plain P and on P
			// with the first flag.
			CommandInsPLS = new CMDWithLadderIns(
				InsType.PLS, "/ImagesAndIcons/icon32x32_BLK_PLS.png",
				"CommandInsPLS", new KeyShortcutCollection() { new KeyShortcut(Key.P, false, true, false) },
				typeof(UILadderCommands));

			CommandInsJOG = new CMDWithLadderIns(
				InsType.JOG, "/ImagesAndIcons/icon32x32_BLK_JOG.png",
				"CommandInsJOG", new KeyShortcutCollection() { new KeyShortcut(Key.J, false, true, false) },
				typeof(UILadderCommands));

			CommandInsEND = new CMDWithLadderIns(
				InsType.END, "/ImagesAndIcons/icon32x32_BLK_END.png",
				"CommandInsEND", new KeyShortcutCollection() { new KeyShortcut(Key.E, false, false, false) },
				typeof(UILadderCommands));

			CommandInsDIFD = new CMDWithLadderIns(
				InsType.DIFD, "/ImagesAndIcons/icon32x32_BLK_DIFD.png",
				"CommandInsDIFD", new KeyShortcutCollection() { new KeyShortcut(Key.D, false, false, false) },
				typeof(UILadderCommands));
			CommandInsDIFU = new CMDWithLadderIns(
				InsType.DIFU, "/ImagesAndIcons/icon32x32_BLK_DIFU.png",
				"CommandInsDIFU", new KeyShortcutCollection() { new KeyShortcut(Key.U, false, false, false) },
				typeof(UILadderCommands));
			CommandInsKEEP = new CMDWithLadderIns(
				InsType.KEEP, "/ImagesAndIcons/icon32x32_BLK_KEEP.png",
				"CommandInsKEEP", new KeyShortcutCollection() { new KeyShortcut(Key.K, false, false, false) },
				typeof(UILadderCommands));

			CommandInsSET = new CMDWithLadderIns(
				InsType.SET, "/ImagesAndIcons/icon32x32_BLK_SET.png",
				"CommandInsSET", new KeyShortcutCollection() { new KeyShortcut(Key.S, false, false, false) },
				typeof(UILadderCommands));
			CommandInsRES = new CMDWithLadderIns(
				InsType.RES, "/ImagesAndIcons/icon32x32_BLK_RES.png",
				"CommandInsRES", new KeyShortcutCollection() { new KeyShortcut(Key.R, false, false, false) },
				typeof(UILadderCommands));

			// LDA, STA, MOV and DIV set the first and second flags together. S and D also appear
			// with other flag sets: S for SET and SUB, D for DIFD and DEC.
			CommandInsLDA = new CMDWithLadderIns(
				InsType.LDA, "/ImagesAndIcons/icon32x32_BLK_LDA.png",
				"CommandInsLDA", new KeyShortcutCollection() { new KeyShortcut(Key.L, true, true, false) },
				typeof(UILadderCommands));
			CommandInsSTA = new CMDWithLadderIns(
				InsType.STA, "/ImagesAndIcons/icon32x32_BLK_STA.png",
				"CommandInsSTA", new KeyShortcutCollection() { new KeyShortcut(Key.S, true, true, false) },
				typeof(UILadderCommands));
			CommandInsMOV = new CMDWithLadderIns(
				InsType.MOV, "/ImagesAndIcons/icon32x32_BLK_MOV.png",
				"CommandInsMOV", new KeyShortcutCollection() { new KeyShortcut(Key.M, true, true, false) },
				typeof(UILadderCommands));

			CommandInsCMP = new CMDWithLadderIns(
				InsType.CMP, "/ImagesAndIcons/icon32x32_BLK_CMP.png",
				"CommandInsCMP", new KeyShortcutCollection() { new KeyShortcut(Key.C, false, true, false) },
				typeof(UILadderCommands));

			CommandInsINC = new CMDWithLadderIns(
				InsType.INC, "/ImagesAndIcons/icon32x32_BLK_INC.png",
				"CommandInsINC", new KeyShortcutCollection() { new KeyShortcut(Key.I, false, true, false) },
				typeof(UILadderCommands));
			CommandInsDEC = new CMDWithLadderIns(
				InsType.DEC, "/ImagesAndIcons/icon32x32_BLK_DEC.png",
				"CommandInsDEC", new KeyShortcutCollection() { new KeyShortcut(Key.D, false, true, false) },
				typeof(UILadderCommands));

			CommandInsADD = new CMDWithLadderIns(
				InsType.ADD, "/ImagesAndIcons/icon32x32_BLK_ADD.png",
				"CommandInsADD", new KeyShortcutCollection() { new KeyShortcut(Key.A, false, true, false) },
				typeof(UILadderCommands));
			CommandInsSUB = new CMDWithLadderIns(
				InsType.SUB, "/ImagesAndIcons/icon32x32_BLK_SUB.png",
				"CommandInsSUB", new KeyShortcutCollection() { new KeyShortcut(Key.S, false, true, false) },
				typeof(UILadderCommands));
			CommandInsMUL = new CMDWithLadderIns(
				InsType.MUL, "/ImagesAndIcons/icon32x32_BLK_MUL.png",
				"CommandInsMUL", new KeyShortcutCollection() { new KeyShortcut(Key.M, false, true, false) },
				typeof(UILadderCommands));
			CommandInsDIV = new CMDWithLadderIns(
				InsType.DIV, "/ImagesAndIcons/icon32x32_BLK_DIV.png",
				"CommandInsDIV", new KeyShortcutCollection() { new KeyShortcut(Key.D, true, true, false) },
				typeof(UILadderCommands));

			// This is a plain RoutedUICommand, so the reflection pass below skips it.
			HiddenCommandEdit = new RoutedUICommand("", "HiddenCommandEdit", typeof(UILadderCommands),
				new InputGestureCollection() { new KeyGesture(Key.Return, ModifierKeys.None, "Enter")
					,new MouseGesture(MouseAction.LeftDoubleClick )});

			// This must stay after every assignment above. GetValue on a field not yet assigned
			// returns null, and that null would be added to the collection.
			var ob = new ObservableCollection<CMDWithLadderIns>();
			// Only public static fields are seen, so a private or instance CMDWithLadderIns field
			// would be left out.
			FieldInfo[] fieldInfos = typeof(UILadderCommands).GetFields(BindingFlags.Static | BindingFlags.Public);
			foreach (var lc in fieldInfos)
			{
				// The type test is exact equality, so a field declared with a subclass or base
				// type of CMDWithLadderIns is skipped. AllLadderInsCommands and HiddenCommandEdit
				// fail it as well.
				if (lc != null && lc.FieldType == typeof(CMDWithLadderIns))
				{
					// Items follow the order GetFields yields, which the runtime does not promise
					// to match declaration order, so callers should not rely on position.
					ob.Add(lc.GetValue(null) as CMDWithLadderIns);
				}
			}
			// Wrapping the local list leaves no writable reference outside this constructor, so
			// the contents are fixed from here on.
			AllLadderInsCommands = new ReadOnlyObservableCollection<CMDWithLadderIns>(ob);
		}
	}
}
