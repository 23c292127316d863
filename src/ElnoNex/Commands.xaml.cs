using System;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using UTILS;

namespace ElnoNex {

	/// <summary>
	/// コマンド
	/// </summary>
	public static class Commands {

		/// <summary>
		/// ヘルプ
		/// </summary>
		public static readonly CMDWithImage Help = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_Help.png",
			"Help\u001Eヘルプ",
			"Help",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.F1, ModifierKeys.None, "F1" ) } ) );

		#region 編集

		/// <summary>
		/// デバイス使用状況
		/// </summary>
		public static readonly CMDWithImage DeviceUsageStatus = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_StatusOfUse.png",
			"Device Usage Status\u001Eデバイス使用状況",
			"DeviceUsageStatus",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.F2, ModifierKeys.None, "F2" ) } ) );

		/// <summary>
		/// オペランドラベルエディタ
		/// </summary>
		public static readonly CMDWithImage OperandLabelEditor = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_EditOperandLabels.png",
			"Operand Label Editor\u001Eオペランドラベルエディタ",
			"OperandLabelEditor",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.F3, ModifierKeys.None, "F3" ) } ) );

		/// <summary>
		/// 表示文字を選択
		/// </summary>
		public static readonly CMDWithImage OpenDisplayCharsSelector = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_DisplayCharSelect.png",
			"Display Character Selector\u001E表示文字を選択",
			"OpenDisplayCharsSelector",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.F4, ModifierKeys.None, "F4" ) } ) );

		/// <summary>
		/// プログラム出力
		/// </summary>
		public static readonly CMDWithImage Compile = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_LAD2ASM.png",
			"Make a program\u001Eプログラム出力",
			"Compile",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.F5, ModifierKeys.None, "F5" ) } ) );

		/// <summary>
		/// ラダー内デバイスモニタ有効/無効
		/// </summary>
		public static readonly CMDWithImage MonitorInLadder = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_MonitorInLadderOff.png",
			"Enable/disable device monitor in the ladder.\u001Eラダー内のデバイスモニタを有効/無効にします。",
			"DeviceMonitor",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.F5, ModifierKeys.Shift, "Shift + F5" ) } ) );

		/// <summary>
		/// デバイスモニタ
		/// </summary>
		public static readonly CMDWithImage DeviceMonitor = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_DeviceMonitorOff.png",
			"Device Monitor\u001Eデバイスモニタ",
			"DeviceMonitor",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.F5, ModifierKeys.Control, "Ctrl + F5" ) } ) );

		#endregion 編集

		#region 設定関連

		/// <summary>
		/// 設定
		/// </summary>
		public static readonly CMDWithImage OpenSettings = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_Settings.png",
			"Settings\u001E設定",
			"OpenSettings",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.F10, ModifierKeys.None, "F10" ) } ) );

		#endregion 設定関連

		#region ツール

		/// <summary>
		/// MPエディタ
		/// </summary>
		public static readonly CMDWithImage OpenMPEditor = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_MPEditor.png",
			"",
			"OpenMPEditor",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.F11, ModifierKeys.Control, "" ) } ) );

		#endregion ツール

		#region ファイル関連コマンド

		/// <summary>
		/// 新規作成
		/// </summary>
		public static readonly CMDWithImage New = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_NewFile.png",
			"New\u001E新規作成",
			"New",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.N, ModifierKeys.Control, "Ctrl + N" ) } ) );

		/// <summary>
		/// 開く
		/// </summary>
		public static readonly CMDWithImage Open = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_Open.png",
			"Open\u001E開く",
			"Open",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.O, ModifierKeys.Control, "Ctrl + O" ) } ) );

		/// <summary>
		/// 上書き保存
		/// </summary>
		public static readonly CMDWithImage Save = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_Save.png",
			"Save\u001E上書き保存",
			"Save",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.S, ModifierKeys.Control | ModifierKeys.Shift, "Ctrl + Shift + S" ) } ) );

		/// <summary>
		/// 名前を付けて保存
		/// </summary>
		public static readonly CMDWithImage SaveAs = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_SaveAs.png",
			"Save As\u001E名前を付けて保存",
			"SaveAs",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.S, ModifierKeys.Control, "Ctrl + S" ) } ) );

		/// <summary>
		/// デバイスに保存
		/// </summary>
		public static readonly CMDWithImage SaveToDevice = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_Device.png",
			"Save to Device\u001Eデバイスに保存",
			"SaveToDevice",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.S, ModifierKeys.Control | ModifierKeys.Shift, "Ctrl + Shift + S" ) } ) );

		/// <summary>
		/// ファイルをデバイスにアップロード
		/// </summary>
		public static readonly CMDWithImage UploadFileToDevice = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_UploadFileToDevice.png",
			"Upload File to Device\u001Eファイルをデバイスにアップロード",
			"UploadFileToDevice",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.U, ModifierKeys.Control, "Ctrl + U" ) } ) );

		/// <summary>
		/// デバイスからファイルをダウンロード
		/// </summary>
		public static readonly CMDWithImage DownloadFileFromDevice = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_DownloadFileFromDevice.png",
			"Download File from Device\u001Eデバイスからファイルをダウンロード",
			"DownloadFileFromDevice",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.D, ModifierKeys.Control, "Ctrl + D" ) } ) );

		/// <summary>
		/// デバイスからファイルを削除
		/// </summary>
		public static readonly CMDWithImage DeleteFileFromDevice = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_DeleteFileFromDevice.png",
			"Delete File from Device\u001Eデバイスからファイルを削除す",
			"DeleteFileFromDevice",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.Delete, ModifierKeys.None, "Delete" ) } ) );

		#region 印刷

		/// <summary>
		/// 印刷
		/// </summary>
		public static readonly CMDWithImage Print = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_Print.png",
			"Print\u001E印刷",
			"Print",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.P, ModifierKeys.Control | ModifierKeys.Shift, "Ctrl + Shift + P" ) } ) );

		/// <summary>
		/// 印刷プレビュー
		/// </summary>
		public static readonly CMDWithImage PrintPreview = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_PrintPreview.png",
			"Print Preview\u001E印刷プレビュー",
			"PrintPreview",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.P, ModifierKeys.Control, "Ctrl + P" ) } ) );

		/// <summary>
		/// 印刷設定
		/// </summary>
		public static readonly CMDWithImage PrintSettings = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_PrintSettings.png",
			"Print Settings\u001E印刷設定",
			"PrintSettings",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.P, ModifierKeys.Control, "Ctrl + P" ) } ) );

		#endregion 印刷

		/// <summary>
		/// 閉じる
		/// </summary>
		public static readonly CMD Close = new CMD(
			"Close\u001E閉じる",
			"Close",
			typeof( Commands ) );

		#endregion ファイル関連コマンド

		#region 編集関連コマンド

		#region クリップボード

		/// <summary>
		/// 切り取り
		/// </summary>
		public static readonly CMDWithImage Cut = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_Cut.png",
			"Cut\u001E切り取り",
			"Cut",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.X, ModifierKeys.Control, "Ctrl + X" ) } ) );

		/// <summary>
		/// コピー
		/// </summary>
		public static readonly CMDWithImage Copy = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_Copy.png",
			"Copy\u001Eコピー",
			"Copy",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.C, ModifierKeys.Control, "Ctrl + C" ) } ) );

		/// <summary>
		/// 貼り付け
		/// </summary>
		public static readonly CMDWithImage Paste = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_Paste.png",
			"Paste\u001E貼り付け",
			"Paste",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.V, ModifierKeys.Control, "Ctrl + V" ) } ) );

		#endregion クリップボード

		/// <summary>
		/// 削除
		/// </summary>
		public static readonly CMDWithImage Delete = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_Delete.png",
			"Delete\u001E削除",
			"Delete",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.Delete, ModifierKeys.None, "Delete" ) } ) );

		/// <summary>
		/// 改行を入力
		/// </summary>
		public static readonly CMD EnterLineBreak = new CMD(
			"Enter Line Break\u001E改行を入力",
			"EnterLineBreak",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.Return, ModifierKeys.Shift, "Shift + Enter" ) } ) );

		/// <summary>
		/// 段落区切りを入力
		/// </summary>
		public static readonly CMD EnterParagraphBreak = new CMD(
			"Enter Paragraph Break\u001E段落区切りを入力",
			"EnterParagraphBreak",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.Return, ModifierKeys.None, "Enter" ) } ) );

		/// <summary>
		/// バックスペース
		/// </summary>
		public static readonly CMD Backspace = new CMD(
			"Backspace\u001Eバックスペース",
			"Backspace",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.Back, ModifierKeys.None, "Backspace" ) } ) );

		#region アンドゥ、リドゥ

		/// <summary>
		/// 元に戻す
		/// </summary>
		public static readonly CMDWithImage Undo = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_Undo.png",
			"Undo\u001E元に戻す",
			"Undo",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.Z, ModifierKeys.Control, "Ctrl + Z" ) } ) );

		/// <summary>
		/// やり直す
		/// </summary>
		public static readonly CMDWithImage Redo = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_Redo.png",
			"Redo\u001Eやり直す",
			"Redo",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.Y, ModifierKeys.Control, "Ctrl + Y" ) } ) );

		#endregion アンドゥ、リドゥ

		#region 移動

		/// <summary>
		/// 左に移動
		/// </summary>
		public static readonly CMD MoveLeft = new CMD(
			"Move Left\u001E左に移動",
			"MoveLeft",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.Left, ModifierKeys.None, "Left" ) } ) );

		/// <summary>
		/// 右に移動
		/// </summary>
		public static readonly CMD MoveRight = new CMD(
			"Move Right\u001E右に移動",
			"MoveRight",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.Right, ModifierKeys.None, "Right" ) } ) );

		/// <summary>
		/// 上に移動
		/// </summary>
		public static readonly CMD MoveUp = new CMD(
			"Move Up\u001E上に移動",
			"MoveUp",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.Up, ModifierKeys.None, "Up" ) } ) );

		/// <summary>
		/// 下に移動
		/// </summary>
		public static readonly CMD MoveDown = new CMD(
			"Move Down\u001E下に移動",
			"MoveDown",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.Down, ModifierKeys.None, "Down" ) } ) );

		/// <summary>
		/// ラングアップのコメントに移動
		/// </summary>
		public static readonly CMD MoveToCommentRungUp = new CMD(
			"Move to Comment Rung Up\u001Eラングアップのコメントに移動",
			"MoveToCommentRungUp",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.Up, ModifierKeys.Control, "Ctrl + Up" ) } ) );

		/// <summary>
		/// ラングダウンのコメントに移動
		/// </summary>
		public static readonly CMD MoveToCommentRungDown = new CMD(
			"Move to Comment Rung Down\u001Eラングダウンのコメントに移動",
			"MoveToCommentRungDown",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.Down, ModifierKeys.Control, "Ctrl + Down" ) } ) );

		/// <summary>
		/// エンドに移動
		/// </summary>
		public static readonly CMD MoveToEnd = new CMD( 
			"Move to End\u001Eエンドに移動",
			"MoveToEnd",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.End, ModifierKeys.None, "End" ) } ) );

		/// <summary>
		/// ホームに移動
		/// </summary>
		public static readonly CMD MoveToHome = new CMD(
			"Move to Home\u001Eホームに移動",
			"MoveToHome",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.Home, ModifierKeys.None, "Home" ) } ) );

		/// <summary>
		/// ページアップに移動
		/// </summary>
		public static readonly CMD MoveToPageUp = new CMD(
			"Move Page Up\u001Eページアップに移動",
			"MoveToPageUp",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.PageUp, ModifierKeys.None, "PageUp" ) } ) );

		/// <summary>
		/// ページダウンに移動
		/// </summary>
		public static readonly CMD MoveToPageDown = new CMD(
			"Move Page Down\u001Eページダウンに移動",
			"MoveToPageDown",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.PageDown, ModifierKeys.None, "PageDown" ) } ) );

		#endregion 移動

		#region 選択

		/// <summary>
		/// すべて選択
		/// </summary>
		public static readonly CMD SelectAll = new CMD(
			"Select All\u001Eすべて選択",
			"SelectAll",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.A, ModifierKeys.Control, "Ctrl + A" ) } ) );

		/// <summary>
		/// 左を選択
		/// </summary>
		public static readonly CMD SelectLeft = new CMD(
			"Select Left\u001E左を選択",
			"SelectLeft",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.Left, ModifierKeys.Shift, "Shift + Left" ) } ) );

		/// <summary>
		/// 右を選択
		/// </summary>
		public static readonly CMD SelectRight = new CMD(
			"Select Right\u001E右を選択",
			"SelectRight",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.Right, ModifierKeys.Shift, "Shift + Right" ) } ) );

		/// <summary>
		/// 上に選択
		/// </summary>
		public static readonly CMD SelectUp = new CMD(
			"Select Up\u001E上に選択",
			"SelectUp",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.Up, ModifierKeys.Shift, "Shift + Up" ) } ) );

		/// <summary>
		/// 下に選択
		/// </summary>
		public static readonly CMD SelectDown = new CMD(
			"Select Down\u001E下に選択",
			"SelectDown",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.Down, ModifierKeys.Shift, "Shift + Down" ) } ) );

		/// <summary>
		/// エンドに選択
		/// </summary>
		public static readonly CMD SelectToEnd = new CMD(
			"Select To End\u001Eエンドに選択",
			"SelectToEnd",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.End, ModifierKeys.Shift, "Shift + End" ) } ) );

		/// <summary>
		/// ホームに選択
		/// </summary>
		public static readonly CMD SelectToHome = new CMD(
			"Select To Home\u001Eホームに選択",
			"SelectToHome",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.Home, ModifierKeys.Shift, "Shift + Home" ) } ) );

		/// <summary>
		/// ページアップに選択
		/// </summary>
		public static readonly CMD SelectToPageUp = new CMD(
			"Select Page Up\u001Eページアップに選択",
			"SelectToPageUp",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.PageUp, ModifierKeys.Shift, "Shift + PageUp" ) } ) );

		/// <summary>
		/// ページダウンに選択
		/// </summary>
		public static readonly CMD SelectToPageDown = new CMD(
			"Select Page Down\u001Eページダウンに選択",
			"SelectToPageDown",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.PageDown, ModifierKeys.Shift, "Shift + PageDown" ) } ) );

		#endregion 選択

		#endregion 編集関連コマンド

		#region その他のコマンド

		#region ズームレベル変更

		/// <summary>
		/// 100%ズーム
		/// </summary>
		public static readonly CMDWithImage Zoom1 = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_Zoom1.png",
			"Zoom 100%\u001E 100％ズーム",
			"Zoom1",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.D1, ModifierKeys.Control, "Ctrl + 1" ) } ) );

		/// <summary>
		/// ページの高さに合わせる
		/// </summary>
		public static readonly CMDWithImage FitToPageHeight = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_ZoomPageHeight.png",
			"Fit to Page Height\u001Eページの高さに合わせる",
			"FitToPageHeight",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.D2, ModifierKeys.Control, "Ctrl + 2" ) } ) );

		/// <summary>
		/// ページ幅に合わせる
		/// </summary>
		public static readonly CMDWithImage FitToPageWidth = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_ZoomPageWidth.png",
			"Fit to Page Width\u001Eページ幅に合わせる",
			"FitToPageWidth",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.D3, ModifierKeys.Control, "Ctrl + 3" ) } ) );

		#endregion ズームレベル変更

		#region ページ送り

		/// <summary>
		/// 次ページへ進む
		/// </summary>
		public static readonly CMDWithImage GoToNextPage = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_PageNext.png",
			"Go to Next Page\u001E次のページに進む",
			"GoToNextPage",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.Right, ModifierKeys.None, "Right" ), new KeyGesture( Key.PageDown, ModifierKeys.None, "PageDown" ) } ) );

		/// <summary>
		/// 前ページに戻る
		/// </summary>
		public static readonly CMDWithImage GoToPreviousPage = new CMDWithImage(
			"/ImagesAndIcons/icon32x32_PagePrevious.png", 
			"Go to Previous Page\u001E前のページに移動",
			"GoToPreviousPage",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.Left, ModifierKeys.None, "Left" ), new KeyGesture( Key.PageUp, ModifierKeys.None, "PageUp" ) } ) );

		#endregion ページ送り

		#endregion その他のコマンド

	}

	#region 独自コマンド

	#region ダイアログ内コマンド

	/// <summary>
	/// 内部コマンド
	/// </summary>
	public static class InternalCommands {

		/// <summary>
		/// OK
		/// </summary>
		public static readonly CMD CommandOK = new CMD(
			"OK",
			"CommandOK",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { new KeyGesture( Key.Return, ModifierKeys.Control, "Ctrl + Enter" ) } ) );

		/// <summary>
		/// キャンセル
		/// </summary>
		public static readonly CMD CommandCancel = new CMD(
			"Cancel\u001Eキャンセル",
			"CommandCancel",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { 
				new KeyGesture( Key.Escape, ModifierKeys.None, "Esc" ),
				new KeyGesture( Key.Q, ModifierKeys.Control, "Ctrl + Q" ),
			} ) );

		/// <summary>
		/// 閉じる
		/// </summary>
		public static readonly CMD CommandClose = new CMD(
			"Close\u001E閉じる",
			"CommandClose",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { 
				new KeyGesture( Key.Escape, ModifierKeys.None, "Esc" ),
				new KeyGesture( Key.Q, ModifierKeys.Control, "Ctrl + Q" ),
			} ) );

		/// <summary>
		/// インポート
		/// </summary>
		public static readonly CMD CommandImport = new CMD(
			"Import\u001Eインポート",
			"CommandImport",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { 
				new KeyGesture( Key.I, ModifierKeys.Control, "Ctrl + I" ),
			} ) );

		/// <summary>
		/// エクスポート
		/// </summary>
		public static readonly CMD CommandExport = new CMD(
			"Export\u001Eエクスポート",
			"CommandExport",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { 
				new KeyGesture( Key.E, ModifierKeys.Control, "Ctrl + E" ),
			} ) );

		/// <summary>
		/// モードを「全替入」に設定
		/// </summary>
		public static readonly CMD CommandModeAllIns = new CMD(
			"+",
			"CommandModeAllIns",
			typeof( Commands ),
			new InputGestureCollection( new InputGesture[] { 
				new KeyGesture( Key.F10, ModifierKeys.None, "F10" ),
			} ) );
	}

	#endregion ダイアログ内コマンド

	/// <summary>
	/// コマンド
	/// </summary>
	public class CMD : RoutedUICommand {

		/// <summary>
		/// コマンドを初期化
		/// </summary>
		/// <param name="text">コマンド名</param>
		/// <param name="name">コマンド識別名</param>
		/// <param name="ownerType">コマンドを定義したクラスの型</param>
		/// <param name="inputGestures">コマンドに割り当てられたショートカットキーの配列</param>
		/// <param name="tag">タグ</param>
		public CMD( string text, string name, Type ownerType, InputGestureCollection inputGestures = null, object tag = null ) : base( new EnJpText( text ).EN, name, ownerType, inputGestures ) {
			// Tag holds caller-defined data and is null unless one is passed. CMDWithImage and
			// CMDWithLadderIns forward their own tag argument through the base chain, so it always
			// ends up here.
			Tag = tag;
			EJT = new EnJpText( text );
		}

		/// <summary>
		/// タグ
		/// </summary>
		public object Tag { get; set; }

		/// <summary>
		/// テキスト
		/// </summary>
		public string Text { get { return EJT.Text; } }

		/// <summary>
		/// 英日対応表示テキスト
		/// </summary>
		public EnJpText EJT { get; }
	}

	/// <summary>
	/// 画像付きコマンド
	/// </summary>
	public class CMDWithImage : CMD {

		/// <summary>
		/// 画像付きコマンドを初期化
		/// </summary>
		/// <param name="imgPath">画像ファイルのパス</param>
		/// <param name="text">コマンド名</param>
		/// <param name="name">コマンド識別名</param>
		/// <param name="ownerType">コマンドを定義したクラスの型</param>
		/// <param name="inputGestures">コマンドに割り当てられたショートカットキーの配列</param>
		/// <param name="tag">タグ</param>
		public CMDWithImage( string imgPath, string text, string name, Type ownerType, InputGestureCollection inputGestures = null, object tag = null ) : base( text, name, ownerType, inputGestures, tag ) {
			// This runs after the CMD constructor, so Tag and EJT are already set when the image
			// is created. Image has a private setter and is assigned only here. Because
			// UriKind.Relative is required, an absolute URI string would make the Uri constructor
			// throw UriFormatException. Every path used in Commands is root-relative, such as
			// "/ImagesAndIcons/icon32x32_Help.png".
			Image = new BitmapImage( new Uri( imgPath, UriKind.Relative ) );
		}

		/// <summary>
		/// 画像
		/// </summary>
		public System.Windows.Media.ImageSource Image { get; private set; }
	}

	/// <summary>
	/// ラダー命令用の画像付きコマンド
	/// </summary>
	public class CMDWithLadderIns : CMDWithImage {

		/// <summary>
		/// 画像付きコマンドを初期化
		/// </summary>
		/// <param name="instructionType">命令の種類</param>
		/// <param name="imgPath">アイコン画像のパス</param>
		/// <param name="name">コマンド識別名</param>
		/// <param name="keyShorctuts">ショートカットキー</param>
		/// <param name="ownerType">コマンドを定義したクラスの型</param>
		/// <param name="tag">タグ</param>
		public CMDWithLadderIns( PLC_Instruction.InsType instructionType, string imgPath, string name, KeyShortcutCollection keyShorctuts, Type ownerType, object tag = null ) : base( imgPath, PLC_Instruction.GetInsName( instructionType ), name, ownerType, null, tag ) {
			// InstructionType is the only key the instruction data is derived from. The base text
			// was already taken from PLC_Instruction.GetInsName(instructionType) and went through
			// CMD's EnJpText handling like any other text. Comment calls
			// PLC_Instruction.GetComment on every read rather than caching the result.
			InstructionType = instructionType;
			// The base constructor is given null input gestures, so these shortcuts are never
			// registered with WPF's gesture handling. They live only in this collection.
			// HasKeyShortcut tests membership through its Contains, and KeyShortcutsString returns
			// its ToString.
			KeyShortcuts = keyShorctuts.AsReadOnly();
		}

		/// <summary>
		/// 命令の種類
		/// </summary>
		public PLC_Instruction.InsType InstructionType { get; }

		/// <summary>
		/// ショートカットキー
		/// </summary>
		public ReadOnlyKeyShortcutCollection KeyShortcuts { get; }

		/// <summary>
		/// ショートカットキーの文字列表現
		/// </summary>
		public string KeyShortcutsString { get { return KeyShortcuts.ToString(); } }

		/// <summary>
		/// コメント
		/// </summary>
		public string Comment { get { return PLC_Instruction.GetComment( InstructionType ); } }

		/// <summary>
		/// 指定されたショートカットキーを含めているかどうかを取得する
		/// </summary>
		/// <param name="ks">ショートカットキー</param>
		public bool HasKeyShortcut( KeyShortcut ks ) { return KeyShortcuts.Contains( ks ); }
	}

	#endregion 独自コマンド

}
