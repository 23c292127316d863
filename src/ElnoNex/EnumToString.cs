/*
 * Translates three kinds of status codes into English/Japanese display text. Three static
 * dictionaries are built once, when the class is first used. They map each MSG, RetCode and
 * HRESULT value to an EnJpText pair. The extension methods below look up a code and return the
 * whole pair, its Text property, or the result of its GetText for a given Language. Every lookup
 * goes through TryGetValue, so a code with no entry never throws; most methods then return null,
 * but GetEnJpText on MSG returns a newly constructed EnJpText instead.
 */
using System.Collections.Generic;

using UTILS;

namespace ElnoNex
{
    /// <summary>
    /// The class is static and not nested, so its methods marked with this work as extension
    /// methods and callers can write code.GetText() on any of the three enum types. The receiver's
    /// type alone decides which dictionary is searched.
    /// </summary>
    public static class EnumToString
    {

		/// <summary>
		/// Holds the application's message texts keyed by MSG. Keys must be unique, because the
		/// collection initializer calls Add for each pair. A repeated key would throw during static
		/// initialization, and the class would then fail on first access with a
		/// TypeInitializationException. Multi-line texts such as the edit-mode warning use embedded
		/// CR LF pairs to separate paragraphs. DM_RUN_STOP_RUN is the only entry built from a
		/// single string, so its Japanese side is whatever the one-argument EnJpText constructor
		/// supplies.
		/// </summary>
		public static readonly Dictionary<MSG, EnJpText> dictMSG = new Dictionary<MSG, EnJpText>()
		{
			{MSG.COMPILATION_FAILED,				new EnJpText(	"Compilation Failed!",
																						"コンパイルに失敗しました！")},
			{MSG.COMPILATION_FAILED_TRY_SAVE,	new EnJpText(	"Compilation Failed! Try to save ? ",
																						"コンパイルに失敗しました！ 保存してみますか？")},
			{MSG.UNKNOWN_INSTRUCTION_CODE,	new EnJpText("Unknown Instruction Code!",
																					 "未知の命令コード！")},
			{MSG.EDITOR_PROGRAM_INVALID,		new EnJpText("Program in editor is invalid.",
																						"エディタのプログラムが無効です。")},
			{MSG.PLC_PROGRAM_INVALID,				new EnJpText("smartPLC program consist invalid/unknown code.",
																						"smartPLCプログラムは無効/不明なコードで構成されています。")},
			{MSG.PLC_HAS_NEWER_FIRMWARE_REASON,	new EnJpText("The firmware of the smartPLC succeeds the version of the application, and so the program can contain unknown instructions/operands.",
																										"smartPLCのファームウェアはアプリケーションのバージョンを継承しているため、プログラムに未知の命令/オペランドが含まれている可能性があります。")},
			{MSG.PLC_PROGRAM_DIFFERENT,		new EnJpText("smartPLC and edited programs are different.",
																					 "smartPLCと編集プログラムは異なります。")},
			{MSG.TRY_TO_CONTINUE,					new EnJpText("Try to continue?",
																					 "続行しますか？")},
			{MSG.BUG_IN_DOT_NET,					new EnJpText("Bug in the .Net",
																					 "ドットネットのバグ。")},
			{MSG.EDIT_MODE_WARNING,				new EnJpText("WARNING!\r\nDirect changing of device data can cause unexpected behavior of program, which may lead to personal injury, death or property damage.\r\n\r\nBy pressing OK you confirm that you understand the risk and you promise to be careful!",
																					 "警告！\r\n装置のデータを直接変更すると、プログラムが予期せず動作する可能性があり、人身事故、死亡または財産の被害につながる可能性があります。\r\n\r\nＯＫを押すと、リスクを理解していることを確認し、注意することを約束します！")},
			{MSG.ILLEGAL_INPUT,						new EnJpText("Illegal input",
																					 "不正な入力")},
			{MSG.OUT_OF_RANGE,						new EnJpText("Out of range",
																					 "範囲外")},
			{MSG.PRINTER_IN_ERROR_CONDITION,		new EnJpText("The printer is in an error condition.",
																					 "プリンタがエラー状態です。")},
			{MSG.PRINTING_ERROR,					new EnJpText("Error during printing.",
																					"印刷中にエラーが発生しました。")},
			{MSG.CLOSING,							new EnJpText("Closing",
																					"閉鎖")},
			{MSG.IMPORT_OPERAND_LABELS,				new EnJpText("Import labels of operands",
																								"オペランドラベルのインポート")},
			{MSG.EXPORT_OPERAND_LABELS,				new EnJpText("Export labels of operands",
																								"オペランドラベルのエクスポート")},
			{MSG.OPERAND_LABELS,					new EnJpText("Labels of operands",
																					"オペランドラベル")},
			{MSG.MNEMONIC_PROGRAM,					new EnJpText("Mnemonic Program",
																					"ニーモニックプログラム")},
			{MSG.DM_STARTED,						new EnJpText("Monitoring of devices is started.",
																					"デバイスモニタリングが開始されます。")},
			{MSG.DM_STOPPED,						new EnJpText("Monitoring of devices is stopped.",
																					"デバイスモニタリングが停止されます。")},
			{MSG.DM_LOGS_CLEARED,					new EnJpText("Logs were cleared.",
																					"ログはクリアされました。")},
			{MSG.DM_SERIAL_PORT_REMOVED,			new EnJpText("Device serial port was removed.",
																					"デバイスシリアルポートが削除されました。")},
			{MSG.DM_DISK_REMOVED,					new EnJpText("Device disk was removed.",
																					"デバイスディスクが削除されました。")},
			{MSG.DM_RUN_STOP_RUN,					new EnJpText("Run-Stop-Run")},
			{MSG.DM_NEW_DEVICE,						new EnJpText("New device found.",
																					"新しいデバイスが見つかりました。")},
			{MSG.DM_USER_SELECTED_DEVICE_SUCCESS,	new EnJpText("Device has been selected.",
																				"デバイスが選択されました。")},
			{MSG.DM_USER_SELECTED_DEVICE_FAIL,		new EnJpText("Device could not be selected.",
																					"デバイスを選択できませんでした。")},
			{MSG.DM_SEND_RESET_REQUEST,				new EnJpText("Send reset request to device.",
																					"デバイスにリセット要求を送信します。")},
			{MSG.RX_UNEXPECTED_DATA,				new EnJpText("Unexpected data from the device.",
																					"デバイスからの予期しないデータ。")},
			{MSG.RX_INVALID_DATA,					new EnJpText("Invalid data received from the device.",
																					"デバイスから受信した無効なデータ。")},
			{MSG.RX_INVALID_DATA_MAX,				new EnJpText("Invalid data received from the device and the maximum number of repeats reached.",
																					"デバイスから無効なデータが受信され、繰り返しの最大数に達しました。")},
			{MSG.RX_TIMEOUT_MAX,					new EnJpText("Connection timeout and the maximum number of repeats reached.",
																					"接続タイムアウトと最大リピート数に達しました。")},
			{MSG.RX_TIMEOUT_RESEND,					new EnJpText("Connection timeout. Resending a data request.",
																					"接続タイムアウト、データ要求を再送信します。")},
			{MSG.TX_TIMEOUT,						new EnJpText("Serial port write timeout.",
																					"シリアルポート書き込みタイムアウト。")},
			{MSG.TX_TIMEOUT_MAX,					new EnJpText("Serial port write timeout and the maximum number of repeats reached.",
																					"シリアルポートの書き込みタイムアウトと最大繰り返し回数に達しました。")},
			{MSG.SP_ERROR,							new EnJpText("Serial port unspecified error occurred.",
																					"シリアルポート未指定エラーが発生しました。")},
            {MSG.IO_CREATE_BACKUP,					new EnJpText("Create a Backup File",
																					"バックアップファイルを作成")},
			{MSG.IO_Q_IGNORE_ERR_AND_TRY_SAVE,		new EnJpText("Ignore the error and try to save?",
																					"エラーを無視して、保存してみますか？")},
		};

		/// <summary>
		/// Maps operation results to user-facing text, including the success codes OK and OK_FALSE,
		/// so even a successful result can be shown. The readonly modifier fixes only the
		/// reference: entries can still be added or replaced through the dictionary's own methods,
		/// and every RetCode lookup below would see that change. A RetCode with no entry here makes
		/// those methods return null.
		/// </summary>
		public static readonly Dictionary<RetCode, EnJpText> dictRetCode = new Dictionary<RetCode, EnJpText>()
		{
			{ RetCode.OK,							new EnJpText("OK", "OK")},
			{ RetCode.OK_FALSE,                     new EnJpText("FALSE", "偽")},
			{ RetCode.FAIL,							new EnJpText("Fail! ;-(", "フェイル。")},
			{ RetCode.NOT_IMPLEMENTED,				new EnJpText("The feature was not implemented ;-(", "この機能は実装されていません。")},
			{ RetCode.DEAD,							new EnJpText("The object cannot be used. ;-(", "オブジェクトは使用できません。")},
			{ RetCode.INV_PARAM,					new EnJpText("Invalid parameters. ;-(", "パラメータが無効です。")},
			{ RetCode.INV_TYPE,						new EnJpText("Invalid type. ;-(", "タイプが無効です。")},
			{ RetCode.EMPTY,						new EnJpText("No data in list or clip -> nothing to insert. ;-(", "リストまたはクリップにデータがありません→挿入するものはありません。")},
			{ RetCode.NO_BLOCK,						new EnJpText("No block. ;-(", "ブロックはありません。")},
			{ RetCode.NO_RUNG,                      new EnJpText("No rung. ;-(", "ラングはありません。")},
			{ RetCode.NO_BLOCK_RUNG,				new EnJpText("No block rung. ;-(", "ブロックラングはありません。")},
			{ RetCode.NO_COMMENT_RUNG,				new EnJpText("No comment rung. ;-(", "コメントラングはありません。")},
			{ RetCode.NO_LDR,						new EnJpText("No ladder. ;-(", "ラダーはありません。")},
			{ RetCode.NO_SEL,						new EnJpText("No ladder selection. ", "セレクションはありません。")},
			{ RetCode.NO_CLIP,						new EnJpText("No clipboard data.", "クリップボードのデータはありません。")},
			{ RetCode.NO_UNDO_REC,					new EnJpText("No undo records. ", "元に戻すレコードはありません。")},
			{ RetCode.INV_MB,						new EnJpText("Invalid multi-block. ;-(", "マルチブロックが無効です。")},
			{ RetCode.INV_BLOCK,					new EnJpText("Invalid block. ;-(", "ブロックが無効です。")},
			{ RetCode.INV_COL,						new EnJpText("Invalid column.", "列が無効です。")},
			{ RetCode.RUNG_MAX,						new EnJpText("Maximum number of rungs reached.", "到達したラングの最大数。")},
			{ RetCode.LAST_BLOCK_RUNG,				new EnJpText("The last block rung. ;-(", "最後のブロックラング。")},
			{ RetCode.INV_BIN_DATA,					new EnJpText("Invalid binary data. ;-(", "無効なバイナリデータです。")},
			{ RetCode.NULL_BIN_DATA,				new EnJpText("Could not create binary data. ;-(", "バイナリデータを作成できませんでした。")},
			{ RetCode.MB_IN_WAY,					new EnJpText("Multi-block in the way.", "途中でマルチブロックがあります。")},
			{ RetCode.NBR_IN_WAY,					new EnJpText("Comment rung in the way.", "途中にコメントラングがあります。")},
			{ RetCode.OUT_OF_AREA,					new EnJpText("Can not finish operation, because there is not enough space in the target area.", "ターゲットエリアに十分なスペースがないため、操作を完了できません。")},
			{ RetCode.NULL_IN_LIST,					new EnJpText("Null value in list. ;-(", "リスト内のNULL値。")},
			{ RetCode.IO_INV_FILE,					new EnJpText("Invalid file.", "ファイルが無効です。")},
			{ RetCode.IO_INV_CHECKSUM,				new EnJpText("Invalid checksum.", "チェックサムが無効です。")},
			{ RetCode.IO_FILE_NOT_FOUND,			new EnJpText("File not found.", "ファイルが見つかりません。")},
			{ RetCode.IO_INV_PATH,					new EnJpText("Invalid path.", "無効なパスです。")},
			{ RetCode.IO_SECURITY,					new EnJpText("Insufficient user rights.", "不十分なユーザー権限。")},
			{ RetCode.IO_EXCEPTION,					new EnJpText("I/O operation failed.", "入出力が失敗しました。")},
			{ RetCode.OUT_OF_MEMORY,				new EnJpText("Out of memory.", "メモリ不足。")},
			{ RetCode.OPERATION_FAILED,				new EnJpText("The operation failed.", "操作がフェイルしました。")},
			{ RetCode.MP_INV_TOKEN,					new EnJpText("Invalid token.", "トークンが無効です。")},
			{ RetCode.MP_INV_INSTRUCTION,			new EnJpText("Invalid instruction.", "命令が無効です。")},
			{ RetCode.MP_INV_OPERAND,				new EnJpText("Invalid/missing operand (relative to instruction).", "オペランドが無効/欠落しています（命令と比較して）。")},
			{ RetCode.MP_INV_TEXT_LINE,				new EnJpText("Not a valid mnemonic program text line.", "有効なニーモニックプログラムのテキスト行ではありません。")},
			{ RetCode.MP_NO_PROGRAM,				new EnJpText("No program. There is not any valid instruction.", "プログラムなし。 有効な命令はありません。")},
			{ RetCode.MP_NO_END,					new EnJpText("Missing END instruction.", "END命令がありません。")},
			{ RetCode.MP_NO_LD,						new EnJpText("Missing LD (or not enough of LD instructions) before the instruction. ", "命令の前にLDがない（またはLD命令が足りない）。")},
			{ RetCode.MP_NO_LDA,                    new EnJpText("Missing LDA instruction.", "LDA命令がありません。")},
			{ RetCode.MP_LD_ANL_ORL_MISMATCH,		new EnJpText("Mismatch LD/LDB/LDP/LDF and ANL/ORL.", "不一致LD / LDB / LDP / LDFおよびANL / ORL。")},
			{ RetCode.MP_MPS_MPP_MISMATCH,			new EnJpText("Mismatch MPS or MPP. ", "MPSまたはMPPが一致しません。")},
			{ RetCode.MP_TOO_MANY_MPS,				new EnJpText("Too many MPS.", "MPSが多すぎます。")},
			{ RetCode.MP_TOO_MANY_OPERANDS,			new EnJpText("Too many operands.", "オペランドが多すぎます。")},
			{ RetCode.MP_TWO_COUNTERS_USE_ONE_ADR,	new EnJpText("Two of CNT are using the same operand.", "2つのCNTが同じオペランドを使用しています。")},
			{ RetCode.MP_TWO_DIFS_USE_ONE_ADR,		new EnJpText("Two of DIFU/DIFD are using the same operand.", "DIFU / DIFDのうち2つが同じオペランドを使用しています。")},
			{ RetCode.MP_TWO_OUT_USE_ONE_COIL,		new EnJpText("Two of OUT/OUB (PLS/JOG/KEEP/SET/RES) are using  the same operand.", "OUT / OUB（PLS / JOG / KEEP / SET / RES）のうち2つは同じオペランドを使用しています。")},
			{ RetCode.MP_TWO_TIMERS_USE_ONE_ADR,	new EnJpText("Two of TMR/TMH/TMS/TMI are using the same operand.", "TMR / TMH / TMS / TMIのうち2つは同じオペランドを使用しています。")},
			{ RetCode.MP_PROGRAM_OVER_MEMORY,		new EnJpText("The program is too long. It does not fit to the memory of the smartPLC.", "プログラムが長すぎます。 smartPLCのメモリには適合しません。")},
			{ RetCode.MP_WRITE_ERROR,				new EnJpText("Error when writing data to stream.", "ストリームにデータを書き込む際にエラーが発生しました。")},
			{ RetCode.MP_ASM_LINE_TOO_LONG,			new EnJpText("A mnemonic program line is too long.", "ニーモニックのプログラム行が長すぎます。")},
			{ RetCode.LDR_LOOSE_WIRE,				new EnJpText("Loose wire. Wires has to be connected.", "ワイヤーが緩んでいます。 ワイヤーを接続する必要があります。")},
			{ RetCode.LDR_INV_CON_SW_TW,			new EnJpText("Invalid connection.  Shortcut between source and terminal wires.", "接続が無効です。 ソースワイヤとターミナルワイヤ間のショートカット。")},
			{ RetCode.LDR_INV_CON_SW_ON,			new EnJpText("Invalid connection.  Source wire directly connected to output node.", "接続が無効です。 出力ノードに直接接続されたソースワイヤ。")},
			{ RetCode.LDR_INV_CON_CN_TW,			new EnJpText("Invalid connection.  Contact node directly connected to terminal wire.", "接続が無効です。 ターミナルワイヤに直接接続された接点ノード。")},
			{ RetCode.LDR_INV_CON,					new EnJpText("Invalid connection.", "接続が無効です。 ")},
			{ RetCode.LDR_INV_CON_SN_IN,			new EnJpText("Invalid connection.  Check the Input connection of the node.", "接続が無効です。 ノードの入力接続を確認してください。")},
			{ RetCode.LDR_INV_CON_SN_OUT,			new EnJpText("Invalid connection.  Check the Output connection of the node.", "接続が無効です。 ノードの出力接続を確認します。")},
			{ RetCode.LDR_INV_CON_SN_SHORTCUT,		new EnJpText("Invalid connection.  Shortcut between the Input and the Output of the node.", "接続が無効です。 ノードの入力と出力の間のショートカット。")},
			{ RetCode.LDR_INV_CON_MB_WITH_OTHER_NODES,	new EnJpText("Invalid connection.  KEEP or JOG can not be combined with other outputs/functions.", "接続が無効です。 KEEPまたはJOGを他の出力/機能と組み合わせることはできません。")},
			{ RetCode.LDR_INV_CON_MB_IN_SHORTCUT,	new EnJpText("Invalid connection.  Shortcut between inputs of KEEP or JOG.", "接続が無効です。 KEEPまたはJOGの入力間のショートカット。")},
			{ RetCode.LDR_INV_CON_MISSING_NODES,	new EnJpText("Invalid connection.  Missing nodes (Nothing connected to the wire).", "接続が無効です。 ノードがない（ワイヤに何も接続されていない）。")},
			{ RetCode.LDR_INV_CON_FORBIDDEN_NET,	new EnJpText("Invalid connection.  Forbidden network connection.", "接続が無効です。 禁止ネットワーク接続。")},
			{ RetCode.LDR_INV_CON_NO_SW,			new EnJpText("Invalid connection.  Missing connection to the source wire.", "接続が無効です。ソースワイヤへの接続がありません。")},
			{ RetCode.LDR_INV_CON_NO_TW,			new EnJpText("Invalid connection.  Missing connection to the terminal wire.", "接続が無効です。ターミナルワイヤへの接続がありません。")},
			{ RetCode.IC_INV,						new EnJpText("Invalid/Unknown instruction code.", "無効/不明命令コードです。")},
			{ RetCode.FM_FAILED,					new EnJpText("Transfer failed.", "転送に失敗しました。")},
			{ RetCode.FM_READ_FAILED,				new EnJpText("Read failed.", "読み取りに失敗しました。")},
			{ RetCode.FM_WRITE_FAILED,				new EnJpText("Write failed.", "書き込みに失敗しました。")},
			{ RetCode.FM_DELETE_FAILED,				new EnJpText("Delete failed.", "削除に失敗しました。")},
			{ RetCode.FM_CREATE_FAILED,				new EnJpText("Create failed.", "作成に失敗しました。")},
			{ RetCode.FM_OPEN_FAILED,				new EnJpText("Open failed.", "開きに失敗しました。")},
			{ RetCode.FM_OPERATION_CANCELED,		new EnJpText("Canceled.", "キャンセルされた。")},
		};

		/// <summary>
		/// Covers only three HRESULT values. For any other HRESULT, including success codes, all
		/// three HRESULT lookups below return null, so callers must supply their own text for the
		/// rest.
		/// </summary>
		public static readonly Dictionary<HRESULT, EnJpText> dictHRESULT = new Dictionary<HRESULT, EnJpText>()
		{
			{ HRESULT.ERROR_ACCESS_DENIED,			new EnJpText("Access is denied.",					"アクセスが拒否されました。") },
			{ HRESULT.ERROR_DISK_FULL,				new EnJpText("There is not enough space on the disk.",	"ディスクに十分な容量がありません。") },
			{ HRESULT.ERROR_OPERATION_ABORTED,		new EnJpText("The I/O operation has been aborted.",	"入出力操作は中止されました。") }
		};


		/// <summary>
		/// Returns the entry's Text property and leaves the choice of language to EnJpText. For
		/// example, RetCode.NO_CLIP yields the Text of the pair built from "No clipboard data." and
		/// its Japanese counterpart.
		/// </summary>
		public static string GetText(this RetCode rc)
		{
			// TryGetValue does a single lookup and reports a miss through its bool result, instead
			// of throwing KeyNotFoundException as the indexer would.
			if (dictRetCode.TryGetValue(rc, out EnJpText enjp))
			{
				return enjp.Text;
			}
			// The result is null rather than an empty string, so a caller that concatenates or
			// displays it must check for null first.
			return null;
		}
		/// <summary>
		/// Uses the same lookup as the overload above but passes an explicit Language to
		/// EnJpText.GetText, so the result does not depend on whatever Text uses. For instance,
		/// RetCode.FAIL.GetText(lang) returns one of the two strings of the FAIL entry, as chosen
		/// by EnJpText.
		/// </summary>
		public static string GetText(this RetCode rc, Language lang)
		{
			if (dictRetCode.TryGetValue(rc, out EnJpText enjp))
			{
				return enjp.GetText(lang);
			}
			return null;
		}
		/// <summary>
		/// Returns the stored pair itself, so a caller can pick the language later or pass both
		/// texts on.
		/// </summary>
		public static EnJpText GetEnJpText(this MSG msg)
		{
			if (dictMSG.TryGetValue(msg, out EnJpText enjp))
			{
				return enjp;
			}
			// Unlike every other lookup in this class, a missing MSG gives a newly constructed
			// EnJpText rather than null, so callers can use the result without a null check. What
			// its texts contain is decided by EnJpText's parameterless constructor.
			return new EnJpText();
		}
		/// <summary>
		/// Works like GetText for RetCode but searches dictMSG, and returns null when the MSG has
		/// no entry.
		/// </summary>
		public static string GetText(this MSG msg)
		{
			if (dictMSG.TryGetValue(msg, out EnJpText enjp))
			{
				return enjp.Text;
			}
			return null;
		}
		/// <summary>
		/// Language-specific form for messages. Like the RetCode version, it leaves the choice of
		/// string to EnJpText.GetText and returns null for an MSG with no entry.
		/// </summary>
		public static string GetText(this MSG msg, Language lang)
		{
			if (dictMSG.TryGetValue(msg, out EnJpText enjp))
			{
				return enjp.GetText(lang);
			}
			return null;
		}


		/// <summary>
		/// The nullable return type lets this method signal a missing entry with null, unlike its
		/// MSG counterpart. HRESULT.ERROR_DISK_FULL returns its stored pair, while any HRESULT
		/// outside the three table entries returns null.
		/// </summary>
		public static EnJpText? GetEnJpText(this HRESULT hresult)
		{
			if (dictHRESULT.TryGetValue(hresult, out EnJpText enjp))
			{
				return enjp;
			}
			return null;
		}
		/// <summary>
		/// Returns the Text of the matching entry, or null for any HRESULT the table does not list.
		/// </summary>
		public static string GetText(this HRESULT hresult)
		{
			if (dictHRESULT.TryGetValue(hresult, out EnJpText enjp))
			{
				return enjp.Text;
			}
			return null;
		}
		/// <summary>
		/// Per-language form of the HRESULT lookup. It delegates to EnJpText.GetText in the same
		/// way as the RetCode and MSG methods and returns null when no entry exists.
		/// </summary>
		public static string GetText(this HRESULT hresult, Language lang)
		{
			if (dictHRESULT.TryGetValue(hresult, out EnJpText enjp))
			{
				return enjp.GetText(lang);
			}
			return null;
		}
	}
}
