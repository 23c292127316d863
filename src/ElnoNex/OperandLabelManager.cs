/*
 * Keeps user-assigned text labels for PLC operands, backed by a fixed table of bilingual default
 * labels for reserved I/O, relay, timer and data register addresses. On construction, every
 * address in the read ranges of each operand type returned for the full mask is put into a
 * dictionary with an empty string, so only those addresses can later take a label. A lookup
 * returns a non-empty user label if there is one, then the default label in the chosen language,
 * then an empty string. Labels round-trip through a byte block: a language byte, a record count,
 * then operand/string pairs for non-empty labels only. A change raises a static event that all
 * instances share, and one lock guards the label dictionary and the language.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Input;
using UTILS;

namespace ElnoNex {
/// <summary>
/// Each instance holds its own user labels. The default table, the change event and the enumeration
/// helpers are static and shared by all instances. ToBin and GetBinDataType supply this object's
/// binary form.
/// </summary>
public class OperandLabelManager : ICanDoBin {

    /// <summary>
    /// Maps each enumerated operand to its user label, where "" means no user label. The key set is
    /// fixed when the dictionary is generated, because SetOpLabel_ only replaces values. Lookups
    /// build new PLC_Operand instances as keys, so matching depends on PLC_Operand comparing by
    /// value.
    /// </summary>
    private Dictionary<PLC_Operand, string> operandLabels_;

    /// <summary>
    /// Has the same shape as Dictionary&lt;PLC_Operand, TVALUE&gt;.Add, so
    /// GenerateOperandDictionary can pass ret.Add straight into doAddAllValidOpsForOPT.
    /// </summary>
    public delegate void AddAction<TVALUE>(PLC_Operand op, TVALUE initValue);

    /// <summary>
    /// Because the event is static, subscribers hear about label changes from every manager
    /// instance and cannot tell which instance raised one.
    /// </summary>
    public static event EventHandler OpLabelChanged;
    /// <summary>
    /// The sender is typeof(PLC_Operand) rather than the manager. The args carry the operand as
    /// stored and the new label, which is "" when a label is cleared.
    /// </summary>
    private static void NotifyOpLabelChanged(PLC_Operand op,
                                             string newCommentName) {
        // Copying the delegate to a local first means a subscriber removed between the null check
        // and Invoke cannot cause a null dereference.
        EventHandler e = OpLabelChanged;
        if (e == null) return;
        e.Invoke(typeof(PLC_Operand), new OpLabelChangedEventArgs(op, newCommentName));
    }

    /// <summary>
    /// Guards operandLabels_ and defaultOperandLabelsLang. A C# lock is re-entrant on the same
    /// thread, and resetOpLabels relies on that when it calls generateOpLabelList while already
    /// holding the lock.
    /// </summary>
    private readonly Object operandLabels_padlock_ = new Object();

    /// <summary>
    /// Selects which text of each EnJpText default is returned. ToBin writes it as the first byte
    /// and NewFromBin restores it.
    /// </summary>
    private Language defaultOperandLabelsLang = Language.Japanese;

    /// <summary>
    /// Fills operandLabels_ with every valid operand mapped to "", so SetOpLabel succeeds for any
    /// of them at once.
    /// </summary>
    public OperandLabelManager() {
        generateOpLabelList();
    }

    /// <summary>
    /// Calls add once for each valid address of one operand type, in ascending order within each
    /// read range, and passes the same initValue every time. For AMG16 types only the low two
    /// digits 00 to 15 of each hundred are addresses, and the rest of each hundred is skipped.
    /// </summary>
    public static void doAddAllValidOpsForOPT<TVALUE>(
            PLC_Operand.OpType opt, AddAction<TVALUE> add, TVALUE initValue) {
        // N and OPTYPE_LIMIT are exclusive bounds, so only types strictly between them are
        // enumerated. A null callback or a type outside that window adds nothing.
        if ((add == null) || opt <= PLC_Operand.OpType.N
                                    || opt >= PLC_Operand.OpType.OPTYPE_LIMIT)
            return;

        // opInfo_ is indexed by the enum's integer value. vValsRead lists the readable address
        // ranges for this type, and each range includes both from and to.
        UTILS.Range[] rngs = PLC_Operand.opInfo_[(int)opt].vValsRead;
        bool isAMG16 = PLC_Operand.opInfo_[(int)opt].isAMG16;

        // A type with no readable ranges contributes no operands.
        if ((rngs == null) || (rngs.Length < 1)) return;
        for (int j = 0; j < rngs.Length; j++) {
            // For AMG16, a range start whose low two digits exceed 15 first moves to the start of
            // the next hundred: a from of 1220 becomes 1300, while 1210 stays as it is.
            UTILS.Range rng = rngs[j];
            // AMG16有効レジスタの場合、範囲内の最初の値から“下と同じ値”にならない上位の値にシフト
            if (isAMG16 && (rng.from%100 > 15))
                rng.from = (rng.from/100 + 1) * 100;
            // The step is chosen inside the body. It is normally +1, but for AMG16, once the low
            // two digits reach 15, the next value is the following hundred: 1013, 1014, 1015, then
            // 1100. The loop ends as soon as the value passes rng.to, so with to = 1050 the range
            // ends after 1015.
            for (int i = rng.from; i <= rng.to; ) {
                // Each call gets a new operand built from the type and address. When
                // Dictionary.Add is the callback, an address produced twice throws
                // ArgumentException.
                add(new PLC_Operand(opt, i), initValue);
                // AMG16有効レジスタの場合、範囲内の値を“下と同じ値”にならない上位の値にシフト
                // 例：1215の上位は1500なので、16ごとのシフトとは異なる。
                if (isAMG16 && (i%100 >= 15)) i = (1 + i/100) * 100;
                else i += 1;
            }
        }
    }

    /// <summary>
    /// Builds one dictionary keyed by every enumerated operand of every type returned for the
    /// all-bits mask, with each key mapped to initValue. It returns null when the type list is null
    /// or empty. For a reference-type TVALUE, every entry refers to the same initValue object.
    /// </summary>
    public static Dictionary<PLC_Operand, TVALUE> GenerateOperandDictionary<TVALUE>(
                                                                    TVALUE initValue) {
        Dictionary<PLC_Operand, TVALUE> ret = new Dictionary<PLC_Operand, TVALUE>();
        // uint.MaxValue sets every bit of the mask, which asks for all operand types at once.
        List<PLC_Operand.OpType> opTypes = PLC_Operand.GetOperTypesListFromMask(
                                                                    uint.MaxValue);
        if ((ret == null) || (opTypes == null) || (opTypes.Count < 1)) return null;

        foreach (PLC_Operand.OpType opt in opTypes) {
            if ((opt <= PLC_Operand.OpType.N)
                        || (opt >= PLC_Operand.OpType.OPTYPE_LIMIT)
                        || (opt == PLC_Operand.OpType.N)) continue;
            // ret.Add throws on a duplicate key. If any operand were produced twice, for example
            // by overlapping ranges or a type listed twice, generation would fail with
            // ArgumentException rather than overwrite the earlier entry.
            doAddAllValidOpsForOPT<TVALUE>(opt, ret.Add, initValue);
        }

        return ret;
    }

    /// <summary>
    /// Holds the built-in bilingual labels for reserved addresses: I/O terminals, special memory
    /// relays, system TM registers and DM setting registers. GetOpLabel falls back to this table
    /// when the user label is missing or empty. The initializer uses Add, so a repeated key here
    /// would throw when the class is first initialized. Lookups in this table never consult
    /// operandLabels_, so an entry works whether or not its address is enumerated.
    /// </summary>
    private static Dictionary<PLC_Operand, UTILS.EnJpText> defaultOperandLabels_
        = new Dictionary<PLC_Operand, UTILS.EnJpText>() { {

        //ON/OFF入出力
        new PLC_Operand(PLC_Operand.OpType.X, 100), new UTILS.EnJpText(
            "input / Encoder 1 Phase A", "汎用入力／エンコーダ軸１A 相") }, {
        new PLC_Operand(PLC_Operand.OpType.X, 101), new UTILS.EnJpText(
            "input / Encoder 1 Phase B", "汎用入力／エンコーダ軸１B 相 ") }, {
        new PLC_Operand(PLC_Operand.OpType.X, 102), new UTILS.EnJpText(
            "input / Encoder 2 Phase A", "汎用入力／エンコーダ軸２A 相") }, {
        new PLC_Operand(PLC_Operand.OpType.X, 103), new UTILS.EnJpText(
            "input / Encoder 2 Phase B", "汎用入力／エンコーダ軸２B 相 ") }, {
        new PLC_Operand(PLC_Operand.OpType.X, 200), new UTILS.EnJpText(
            "Front panel button S1", "パネルスイッチ1") }, {
        new PLC_Operand(PLC_Operand.OpType.X, 201), new UTILS.EnJpText(
            "Front panel button S2", "パネルスイッチ2") }, {
        new PLC_Operand(PLC_Operand.OpType.X, 202), new UTILS.EnJpText(
            "Front panel button S3", "パネルスイッチ3") }, {
        new PLC_Operand(PLC_Operand.OpType.X, 203), new UTILS.EnJpText(
            "Front panel button S4", "パネルスイッチ4") }, {
        new PLC_Operand(PLC_Operand.OpType.Y, 100), new UTILS.EnJpText(
            "Motor1 PLS/CW", "軸1 PLS/CW") }, {
        new PLC_Operand(PLC_Operand.OpType.Y, 101), new UTILS.EnJpText(
            "Motor1 DIR/CCW", "軸1 DIR/CCW") }, {
        new PLC_Operand(PLC_Operand.OpType.Y, 102), new UTILS.EnJpText(
            "Motor2 PLS/CW", "軸2 PLS/CW") }, {
        new PLC_Operand(PLC_Operand.OpType.Y, 103), new UTILS.EnJpText(
            "Motor2 DIR/CCW", "軸2 DIR/CCW") }, {
        new PLC_Operand(PLC_Operand.OpType.Y, 201), new UTILS.EnJpText(
            "AC power supply control output", "AC電源制御出力") }, {
        new PLC_Operand(PLC_Operand.OpType.Y, 202), new UTILS.EnJpText(
            "24V output", "24V出力") },

        // Memory Relay(内部リレー)
        // 本来のMRは0-1511だが、比較命令CMPなどで使う特殊なMRは1200-1300番台
        { new PLC_Operand(PLC_Operand.OpType.M, 1200), new UTILS.EnJpText(
            "Always ON", "常時ON") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1201), new UTILS.EnJpText(
            "Always OFF", "常時OFF") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1202), new UTILS.EnJpText(
            "The first scan ON, else OFF", "最初の１スキャンのみON、他はOFF") },

        // CMP命令のcontrol用特殊MR
        { new PLC_Operand(PLC_Operand.OpType.M, 1210), new UTILS.EnJpText(
            "The internal register < CMP operand", "LDAのオペランド＜CMPのオペランド") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1211), new UTILS.EnJpText(
            "The internal register = CMP operand", "LDAのオペランド＝CMPのオペランド") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1212), new UTILS.EnJpText(
            "The internal register > CMP operand", "LDAのオペランド＞CMPのオペランド") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1215), new UTILS.EnJpText(
            "Show Info Page", "情報ページを表示") },

        // 温度調節
        { new PLC_Operand(PLC_Operand.OpType.M, 1300), new UTILS.EnJpText(
            "Temperature control start", "温調制御開始") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1301), new UTILS.EnJpText(
            "Temperature average value < (Target value - Sensitivity adjustment)" +
            " Note: Only if Error is 0.", "温度平均値＜目標値 – 調節感度") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1302), new UTILS.EnJpText(
            "Error (ex. Thermocouple disconnection) ", "熱電対断線エラー") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1303), new UTILS.EnJpText(
            "Temperature average value > Upper limit value", "温度平均値＞上限値") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1304), new UTILS.EnJpText(
            "Temperature average value < Lower limit value", "温度平均値＜下限値") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1305), new UTILS.EnJpText(
            "Lower limit value < Temperature average value < Upper limit value",
            "下限値＜温度平均値＜上限値") },

        // ロードセル及びA/D
        { new PLC_Operand(PLC_Operand.OpType.M, 1400), new UTILS.EnJpText(
            "Load cell control start", "ロードセル制御開始") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1401), new UTILS.EnJpText(
            "Load average value > Load target value", "荷重平均値＞荷重目標値") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1402), new UTILS.EnJpText(
            "Load average value > Load upper limit value", "荷重平均値＞荷重上限値") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1403), new UTILS.EnJpText(
            "Load average value < Load lower limit value", "荷重平均値＜荷重下限値") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1404), new UTILS.EnJpText(
            "Load Zero Set (ON to Load average value = 0)",
            "荷重ゼロセット（LDPのみ）ONのとき測定結果が0になるよう基準値を更新") },

        // PLS (x2), PLSF (x2), PLN (x2), ZRN, PAM・・・・AMG16系統
        { new PLC_Operand(PLC_Operand.OpType.M, 1500), new UTILS.EnJpText(
            "Immediately stop sending the pulses to Motor 1.", "軸1パルス停止") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1501), new UTILS.EnJpText(
            "Immediately stop sending the pulses to Motor 2.", "軸2パルス停止") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1502), new UTILS.EnJpText(
            "Reset the current position counter of Motor 1", "軸１現在位置クリア") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1503), new UTILS.EnJpText(
            "Reset the current position counter of Motor 2", "軸2現在位置クリア") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1504), new UTILS.EnJpText(
            "Sending the pulses to Motor 1.", "軸１パルス出力中にONします。") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1505), new UTILS.EnJpText(
            "Sending the pulses to Motor 2.", "軸2パルス出力中にONします。") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1506), new UTILS.EnJpText(
            "ON - 2 pulse mode, OFF - 1 pulse mode (Default value: OFF)",
            "0：1パルス方式(default)／1：2パルス方式") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1507), new UTILS.EnJpText(
            "Encoder Control start", "エンコーダ制御開始") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1508), new UTILS.EnJpText(
            "Clear value of the encoder 1", "エンコーダ1軸クリア") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1509), new UTILS.EnJpText(
            "Clear value of the encoder 2", "エンコーダ2軸クリア") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1510), new UTILS.EnJpText(
            "Reverse a count direction of the encoder 1", "エンコーダ1軸カウント方向反転") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1511), new UTILS.EnJpText(
            "Reverse a count direction of the encoder 2", "エンコーダ2軸カウント方向反転") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1512), new UTILS.EnJpText(
            "Motor 1 positioning complete (PLS instruction only)",
            "軸1位置決め完了") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1513), new UTILS.EnJpText(
            "Motor 2 positioning complete (PLS instruction only)", "軸2位置決め完了") }, {
        new PLC_Operand(PLC_Operand.OpType.M, 1515), new UTILS.EnJpText(
            "ON - Beep On, OFF - Beep Off", "ON - Beep On, OFF - Beep Off") },

        // その他命令のValue
        { new PLC_Operand(PLC_Operand.OpType.TM, 900), new UTILS.EnJpText(
            "Display lower row - Mode selection", "ディスプレイ下行表示　文字列番号　(数値に優先）") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 901), new UTILS.EnJpText(
            "Display upper row - Mode selection", "ディスプレイ上行表示　文字列番号　(数値に優先）") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 902), new UTILS.EnJpText(
            "Display lower row - Numerical value (LOW)", "ディスプレイ下行表示　数値（下位）") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 903), new UTILS.EnJpText(
            "Display lower row - Numerical value (HIGH)", "ディスプレイ下行表示　数値（上位）") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 904), new UTILS.EnJpText(
            "Display upper row - Numerical value (LOW)", "ディスプレイ上行表示　数値（下位）") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 905), new UTILS.EnJpText(
            "Display upper row - Numerical value (HIGH)", "ディスプレイ上行表示　数値（上位）") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 906), new UTILS.EnJpText(
            "Display lower row - Unit", "ディスプレイ下行表示　単位") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 907), new UTILS.EnJpText(
            "Display upper row - Unit", "ディスプレイ上行表示　単位") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 908), new UTILS.EnJpText(
            "Info page number", "情報ページ番号") },

        // A/D
        { new PLC_Operand(PLC_Operand.OpType.TM, 910), new UTILS.EnJpText(
            "Potentiometer VR1", "ボリュームVR1") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 911), new UTILS.EnJpText(
            "Potentiometer VR2", "ボリュームVR2") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 912), new UTILS.EnJpText(
            "Potentiometer VR3", "ボリュームVR3") },

        { new PLC_Operand(PLC_Operand.OpType.TM, 914), new UTILS.EnJpText(
            "Display lower row - User defined characters (0,1)",
            "ディスプレイユーザー定義文字下行 (0,1)") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 915), new UTILS.EnJpText(
            "Display lower row - User defined characters (2,3)",
            "ディスプレイユーザー定義文字下行 (2,3)") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 916), new UTILS.EnJpText(
            "Display lower row - User defined characters (4,5)",
            "ディスプレイユーザー定義文字下行 (4,5)") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 917), new UTILS.EnJpText(
            "Display lower row - User defined characters (6,7)",
            "ディスプレイユーザー定義文字下行 (6,7)") },

        // 温度調節
        { new PLC_Operand(PLC_Operand.OpType.TM, 920), new UTILS.EnJpText(
            "Temperature from Thermocouple-to-Digital Converter (℃, direct value)",
            "温度直前サンプリング値") }, { new PLC_Operand(PLC_Operand.OpType.TM, 921),
        new UTILS.EnJpText("Thermocouple-to-Digital Converter internal substrate temperature " +
        "(℃)", "本体内部基板温度　(℃)") }, { new PLC_Operand(PLC_Operand.OpType.TM, 923),
        new UTILS.EnJpText("Temperature average value (0.1ºC)", "温度平均値　最小単位0.1(℃)") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 924), new UTILS.EnJpText(
            "Display upper row - User defined characters (0,1)",
            "ディスプレイユーザー定義文字上行 (0,1)") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 925), new UTILS.EnJpText(
            "Display upper row - User defined characters (2,3)",
            "ディスプレイユーザー定義文字上行 (2,3)") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 926), new UTILS.EnJpText(
            "Display upper row - User defined characters (4,5)",
            "ディスプレイユーザー定義文字上行 (4,5)") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 927), new UTILS.EnJpText(
            "Display upper row - User defined characters (6,7)",
            "ディスプレイユーザー定義文字上行 (6,7)") }, {

        // ロードセル及びA/D
        new PLC_Operand(PLC_Operand.OpType.TM, 930), new UTILS.EnJpText(
            "Load cell A/D conversion value (raw data)(LOW)", "ロードセルA/D値（下位）") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 931), new UTILS.EnJpText(
            "Load cell A/D conversion value (raw data)(HIGH)", "ロードセルA/D値（上位）") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 932), new UTILS.EnJpText(
            "Load conversion value (without offset, unit:" +
            " 0.1g / 0.1kg)(LOW)", "荷重変換値（A/D→g/kg）最小単位　0.1 g/kg （下位）") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 933), new UTILS.EnJpText(
            "Load conversion value (without offset, unit:" +
            " 0.1g / 0.1kg)(HIGH)", "荷重変換値（A/D→g/kg）最小単位　0.1 g/kg （上位）") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 934), new UTILS.EnJpText(
            "Load Average Value (offset included, unit:" +
            " 0.1g / 0.1kg)(LOW)", "荷重平均値（オフセット、平均処理後　最小単位0.1 g/kg）（下位）") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 935), new UTILS.EnJpText(
            "Load Average Value (offset included, unit:" +
            " 0.1g / 0.1kg)(HIGH)", "荷重平均値（オフセット、平均処理後　最小単位0.1 g/kg）（上位）") },

        // 位置決め
        { new PLC_Operand(PLC_Operand.OpType.TM, 940), new UTILS.EnJpText(
            "Motor 1 current position counter (LOW)", "モータ軸1現在位置（下位）") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 941), new UTILS.EnJpText(
            "Motor 1 current position counter (HIGH)", "モータ軸1現在位置（上位）") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 942), new UTILS.EnJpText(
            "Motor 2 current position counter (LOW)", "モータ軸2現在位置（下位）") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 943), new UTILS.EnJpText(
            "Motor 2 current position counter (HIGH)", "モータ軸2現在位置（上位）") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 944), new UTILS.EnJpText(
            "Encoder 1 value (LOW)", "エンコーダ1軸値（下位）") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 945), new UTILS.EnJpText(
            "Encoder 1 value (HIGH)", "エンコーダ1軸値（上位）") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 946), new UTILS.EnJpText(
            "Encoder 2 value (LOW)", "エンコーダ2軸値（下位）") }, {
        new PLC_Operand(PLC_Operand.OpType.TM, 947), new UTILS.EnJpText(
            "Encoder 2 value (HIGH)", "エンコーダ2軸値（上位）") },

        // Data register DM
        { new PLC_Operand(PLC_Operand.OpType.DM, 1000), new UTILS.EnJpText(
            "#0: Positioning mode (0:relative value, 1:absolute value)", "パターン#0 動作モード") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1001), new UTILS.EnJpText(
            "#0: Stop position (LOW)", "パターン#0 停止位置（下位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1002), new UTILS.EnJpText(
            "#0: Stop position (HIGH)", "パターン#0 停止位置（上位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1003), new UTILS.EnJpText(
            "#0: starting speed (Hz)", "パターン#0 起動速度 （Hz)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1004), new UTILS.EnJpText(
            "#0: acceleration/deceleration time (ms)", "パターン#0 加減速時間 (ms)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1005), new UTILS.EnJpText(
            "#0: operating/drive speed (Hz)", "パターン#0 運転速度 （Hz)") },

            //#1, #2, #3, #4, #5, #6, #7, #8, #9 -> 1010～1095
        { new PLC_Operand(PLC_Operand.OpType.DM, 1010), new UTILS.EnJpText(
            "#1: Positioning mode (0:relative value, 1:absolute value)", "パターン#1 動作モード") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1011), new UTILS.EnJpText(
            "#1: Stop position (LOW)", "パターン#1 停止位置（下位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1012), new UTILS.EnJpText(
            "#1: Stop position (HIGH)", "パターン#1 停止位置（上位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1013), new UTILS.EnJpText(
            "#1: starting speed (Hz)", "パターン#1 起動速度 （Hz)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1014), new UTILS.EnJpText(
            "#1: acceleration/deceleration time (ms)", "パターン#1 加減速時間 (ms)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1015), new UTILS.EnJpText(
            "#1: operating/drive speed (Hz)", "パターン#1 運転速度 （Hz)") },

        { new PLC_Operand(PLC_Operand.OpType.DM, 1020), new UTILS.EnJpText(
            "#2: Positioning mode (0:relative value, 1:absolute value)", "パターン#2 動作モード") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1021), new UTILS.EnJpText(
            "#2: low(-1000) Stop position (LOW)", "パターン#2 停止位置（下位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1022), new UTILS.EnJpText(
            "#2: high(-1000) Stop position (HIGH)", "パターン#2 停止位置（上位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1023), new UTILS.EnJpText(
            "#2: starting speed (Hz)", "パターン#2 起動速度 （Hz)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1024), new UTILS.EnJpText(
            "#2: acceleration/deceleration time (ms)", "パターン#2 加減速時間 (ms)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1025), new UTILS.EnJpText(
            "#2: operating/drive speed (Hz)", "パターン#2 運転速度 （Hz)") },

        { new PLC_Operand(PLC_Operand.OpType.DM, 1030), new UTILS.EnJpText(
            "#3: Positioning mode (0:relative value, 1:absolute value)", "パターン#3 動作モード") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1031), new UTILS.EnJpText(
            "#3: Stop position (LOW)", "パターン#3 停止位置（下位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1032), new UTILS.EnJpText(
            "#3: Stop position (HIGH)", "パターン#3 停止位置（上位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1033), new UTILS.EnJpText(
            "#3: starting speed (Hz)", "パターン#3 起動速度 （Hz)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1034), new UTILS.EnJpText(
            "#3: acceleration/deceleration time (ms)", "パターン#3 加減速時間 (ms)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1035), new UTILS.EnJpText(
            "#3: operating/drive speed (Hz)", "パターン#3 運転速度 （Hz)") },

        { new PLC_Operand(PLC_Operand.OpType.DM, 1040), new UTILS.EnJpText(
            "#4: Positioning mode (0:relative value, 1:absolute value)", "パターン#4 動作モード") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1041), new UTILS.EnJpText(
            "#4: Stop position (LOW)", "パターン#4 停止位置（下位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1042), new UTILS.EnJpText(
            "#4: Stop position (HIGH)", "パターン#4 停止位置（上位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1043), new UTILS.EnJpText(
            "#4: starting speed (Hz)", "パターン#4 起動速度 （Hz)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1044), new UTILS.EnJpText(
            "#4: acceleration/deceleration time (ms)", "パターン#4 加減速時間 (ms)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1045), new UTILS.EnJpText(
            "#4: operating/drive speed (Hz)", "パターン#4 運転速度 （Hz)") },

        { new PLC_Operand(PLC_Operand.OpType.DM, 1050), new UTILS.EnJpText(
            "#5: Positioning mode (0:relative value, 1:absolute value)", "パターン#5 動作モード") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1051), new UTILS.EnJpText(
            "#5: Stop position (LOW)", "パターン#5 停止位置（下位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1052), new UTILS.EnJpText(
            "#5: Stop position (HIGH)", "パターン#5 停止位置（上位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1053), new UTILS.EnJpText(
            "#5: starting speed (Hz)", "パターン#5 起動速度 （Hz)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1054), new UTILS.EnJpText(
            "#5: acceleration/deceleration time (ms)", "パターン#5 加減速時間 (ms)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1055), new UTILS.EnJpText(
            "#5: operating/drive speed (Hz)", "パターン#5 運転速度 （Hz)") },

        { new PLC_Operand(PLC_Operand.OpType.DM, 1060), new UTILS.EnJpText(
            "#6: Positioning mode (0:relative value, 1:absolute value)", "パターン#6 動作モード") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1061), new UTILS.EnJpText(
            "#6: Stop position (LOW)", "パターン#6 停止位置（下位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1062), new UTILS.EnJpText(
            "#6: Stop position (HIGH)", "パターン#6 停止位置（上位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1063), new UTILS.EnJpText(
            "#6: starting speed (Hz)", "パターン#6 起動速度 （Hz)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1064), new UTILS.EnJpText(
            "#6: acceleration/deceleration time (ms)", "パターン#6 加減速時間 (ms)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1065), new UTILS.EnJpText(
            "#6: operating/drive speed (Hz)", "パターン#6 運転速度 （Hz)") },

        { new PLC_Operand(PLC_Operand.OpType.DM, 1070), new UTILS.EnJpText(
            "#7: Positioning mode (0:relative value, 1:absolute value)", "パターン#7 動作モード") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1071), new UTILS.EnJpText(
            "#7: Stop position (LOW)", "パターン#7 停止位置（下位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1072), new UTILS.EnJpText(
            "#7: Stop position (HIGH)", "パターン#7 停止位置（上位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1073), new UTILS.EnJpText(
            "#7: starting speed (Hz)", "パターン#7 起動速度 （Hz)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1074), new UTILS.EnJpText(
            "#7: acceleration/deceleration time (ms)", "パターン#7 加減速時間 (ms)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1075), new UTILS.EnJpText(
            "#7: operating/drive speed (Hz)", "パターン#7 運転速度 （Hz)") },

        { new PLC_Operand(PLC_Operand.OpType.DM, 1080), new UTILS.EnJpText(
            "#8: Positioning mode (0:relative value, 1:absolute value)", "パターン#8 動作モード") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1081), new UTILS.EnJpText(
            "#8: Stop position (LOW)", "パターン#8 停止位置（下位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1082), new UTILS.EnJpText(
            "#8: Stop position (HIGH)", "パターン#8 停止位置（上位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1083), new UTILS.EnJpText(
            "#8: starting speed (Hz)", "パターン#8 起動速度 （Hz)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1084), new UTILS.EnJpText(
            "#8: acceleration/deceleration time (ms)", "パターン#8 加減速時間 (ms)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1085), new UTILS.EnJpText(
            "#8: operating/drive speed (Hz)", "パターン#8 運転速度 （Hz)") },

        { new PLC_Operand(PLC_Operand.OpType.DM, 1090), new UTILS.EnJpText(
            "#9: Positioning mode (0:relative value, 1:absolute value)", "パターン#9 動作モード") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1091), new UTILS.EnJpText(
            "#9: Stop position (LOW)", "パターン#9 停止位置（下位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1092), new UTILS.EnJpText(
            "#9: Stop position (HIGH)", "パターン#9 停止位置（上位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1093), new UTILS.EnJpText(
            "#9: starting speed (Hz)", "パターン#9 起動速度 （Hz)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1094), new UTILS.EnJpText(
            "#9: acceleration/deceleration time (ms)", "パターン#9 加減速時間 (ms)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1095), new UTILS.EnJpText(
            "#9: operating/drive speed (Hz)", "パターン#9 運転速度 （Hz)") },

        // 可変速・順逆回転
        { new PLC_Operand(PLC_Operand.OpType.DM, 1103), new UTILS.EnJpText(
            "JOG Starting speed (Hz)", "JOG起動速度（Hz)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1104), new UTILS.EnJpText(
            "JOG Acceleration / deceleration time (ms)", "JOG加減速時間(ms)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1105), new UTILS.EnJpText(
            "JOG Operating speed (Hz)", "JOG運転速度 (Hz)") },

        // User defined settings（VR最大値）
        { new PLC_Operand(PLC_Operand.OpType.DM, 1190), new UTILS.EnJpText(
            "VR1 Max", "VR1 最大値") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1191), new UTILS.EnJpText(
            "VR2 Max", "VR2 最大値") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1192), new UTILS.EnJpText(
            "VR3 Max", "VR3 最大値") },

        // System use：温度調節
        { new PLC_Operand(PLC_Operand.OpType.DM, 1200), new UTILS.EnJpText(
            "Temperature control Target value (° C)", "温度制御目標値(℃)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1201), new UTILS.EnJpText(
            "Temperature control Adjustment sensitivity (℃)", "温度制御調節感度(℃)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1202), new UTILS.EnJpText(
            "Temperature control Alarm upper limit (℃)", "警報上限値(℃)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1203), new UTILS.EnJpText(
            "Temperature control Alarm lower limit (℃)", "警報下限値(℃)") },

        // System use：ロードセル／A／D関連
        { new PLC_Operand(PLC_Operand.OpType.DM, 1210), new UTILS.EnJpText(
            "Load cell Rated capacity (g/kg)", "ロードセル定格容量(g/kg)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1212), new UTILS.EnJpText(
            "Load cell rated output (mV/V)", "ロードセル定格出力(mV/V)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1213), new UTILS.EnJpText(
            "Load cell offset value (LOW)", "ロードセルオフセット値（下位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1214), new UTILS.EnJpText(
            "Load cell offset value (HIGH)", "ロードセルオフセット値（上位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1216), new UTILS.EnJpText(
            "Load cell Target load value (g/kg)", "ロードセル荷重目標値(g/kg)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1217), new UTILS.EnJpText(
            "Load cell Load upper limit value (g/kg)", "ロードセル荷重上限値(g/kg)") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1218), new UTILS.EnJpText(
            "Load cell Load lower limit (g/kg)", "ロードセル荷重下限値(g/kg)") },

        // System use：Modbus RTU
        { new PLC_Operand(PLC_Operand.OpType.DM, 1220), new UTILS.EnJpText(
            "Modbus RTU Mode (0-OFF, 1-Read Only, 2-Full Access)",
            "Modbus RTUモード（0-オフ、1-読み取り専用、2-フルアクセス） ") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1221), new UTILS.EnJpText(
            "Modbus RTU Server Address (1~247)", "Modbus RTUサーバーアドレス（1〜247） ") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1222), new UTILS.EnJpText(
            "Serial Baud Rate (0->19200Bps; 9600~500000) (LOW)",
            "シリアルボーレート（0-> 19200Bps; 9600〜500000）（下位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1223), new UTILS.EnJpText(
            "Serial Baud Rate (0->19200Bps; 9600~500000) (HIGH)",
            "シリアルボーレート（0-> 19200Bps; 9600〜500000）（上位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1224), new UTILS.EnJpText(
            "Serial Mode (0-8E1; 1-8O1; 2-8N2)", "シリアルモード（0-8E1; 1-8O1; 2-8N2） ") },

        // System use：Modbus TCP
        { new PLC_Operand(PLC_Operand.OpType.DM, 1230), new UTILS.EnJpText(
            "IP Address (0.0.0.0 -> DHCP) (LOW)", "IPアドレス（0.0.0.0 -> DHCP）（下位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1231), new UTILS.EnJpText(
            "IP Address (0.0.0.0 -> DHCP) (HIGH)", "IPアドレス（0.0.0.0 -> DHCP）（上位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1232), new UTILS.EnJpText(
            "Subnet Mask (LOW)", "サブネットマスク （下位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1233), new UTILS.EnJpText(
            "Subnet Mask (HIGH)", "サブネットマスク （上位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1234), new UTILS.EnJpText(
            "Default Gateway (LOW)", "デフォルトゲートウェイ（下位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1235), new UTILS.EnJpText(
            "Default Gateway (HIGH)", "デフォルトゲートウェイ（上位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1236), new UTILS.EnJpText(
            "Modbus TCP Mode (0-OFF, 1-Read Only, 2-Full Access)",
            "Modbus TCPモード（0-オフ、1-読み取り専用、2-フルアクセス） ") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1237), new UTILS.EnJpText(
            "Modbus TCP Port (0->502)", "Modbus TCPポート（0-> 502） ") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1238), new UTILS.EnJpText(
            "Authorized IP Address 1 (LOW)", "許可されたIPアドレス1 （下位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1239), new UTILS.EnJpText(
            "Authorized IP Address 1 (HIGH)", "許可されたIPアドレス1 （上位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1240), new UTILS.EnJpText(
            "Authorized IP Address 2 (LOW)", "許可されたIPアドレス2 （下位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1241), new UTILS.EnJpText(
            "Authorized IP Address 2 (HIGH)", "許可されたIPアドレス2 （上位）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1242), new UTILS.EnJpText(
            "Data Receive Timeout [ms] (0->disabled)", "データ受信タイムアウト[ms]（0->無効）") }, {
        new PLC_Operand(PLC_Operand.OpType.DM, 1243), new UTILS.EnJpText(
            "MAC (last 12bits) (0-> default)", "MAC（最後の12ビット）（0->無効）") },
    }
    ;



    /// <summary>
    /// Payload of OpLabelChanged: the operand whose label was set and the label now stored, which
    /// is "" when cleared. Both properties have setters, so a handler can alter the values that
    /// later handlers see.
    /// </summary>
    public class OpLabelChangedEventArgs : EventArgs {
        public PLC_Operand op_ { get; set; }
        public string newLabel_ { get; set; }

        public OpLabelChangedEventArgs(PLC_Operand op, string newCommentName) {
            op_ = op; newLabel_ = newCommentName;
        }
    }

    /// <summary>
    /// Resolves the operand that slot idx of instruction inst actually refers to, using
    /// GetTimerCounterHackOperand, then returns the manager's label for it. defaultComment comes
    /// back only when the manager or operand is null, or when resolution yields null or type N. A
    /// resolved operand with no label yields "", not defaultComment.
    /// </summary>
    public static string GetOperandLabel(OperandLabelManager olm,
                                         PLC_Instruction.InsType inst,
                                         PLC_Operand op, int idx,
                                         string defaultComment) {
        if ((olm == null) || (op == null)) return defaultComment;
        op = op.GetTimerCounterHackOperand(inst, idx, true);
        // Type N marks a slot that has no operand to label.
        if ((op == null) || (op.Type_ == PLC_Operand.OpType.N))
            return defaultComment;
        return olm.GetOpLabel(op);
    }

    /// <summary>
    /// Label-setting counterpart of GetOperandLabel, using the same resolution. It returns false on
    /// the same failures, or when the resolved address is not an enumerated operand. It goes
    /// through the (type, value) overload, so no GetNormalizedOperand step is applied, and a
    /// successful set raises OpLabelChanged.
    /// </summary>
    public static bool SetOperandLabel(OperandLabelManager olm,
                                       PLC_Instruction.InsType inst,
                                       PLC_Operand op, int idx,
                                       string label) {
        if ((olm == null) || (op == null)) return false;
        op = op.GetTimerCounterHackOperand(inst, idx, true);
        if ((op == null) || (op.Type_ == PLC_Operand.OpType.N))
            return false;
        return olm.SetOpLabel(op.Type_, op.Value_, label);
    }

    /// <summary>
    /// Writes the language byte at offset 0 and the count at offset 1, then, for each non-empty
    /// label, the operand's own binary form followed by the string. Empty labels are left out, and
    /// NewFromBin depends on that because it rejects empty strings. If the dictionary is missing or
    /// any operand yields no bytes, it returns null and discards partial output. It reads
    /// operandLabels_ without taking the padlock.
    /// </summary>
    public List<byte> ToBin() {
        if (operandLabels_ == null) return null;
        var ret = new List<byte>();
        // NewFromBin later accepts only Japanese or English in this byte.
        ret.Add((byte)defaultOperandLabelsLang); // 言語を記録
        // The -1 reserves the count slot, because the number of non-empty labels is known only
        // after the loop. NewFromBin reads the count at index+1 and the first record at index+5.
        UTILS.Utils.AddInt(ret, -1);
        int cnt = 0;
        foreach (var kv in operandLabels_) {
            if (string.IsNullOrEmpty(kv.Value)) continue;
            var opdBin = kv.Key.ToBin();
            if ((opdBin == null) || (opdBin.Count < 1)) return null;
            ret.AddRange(opdBin);
            UTILS.Utils.AddString(ret, kv.Value);
            ++cnt;
        }
        // Puts the real count at offset 1, where NewFromBin expects it. For example, three
        // labelled operands give 3 there, followed by three operand/string records.
        UTILS.Utils.InsertInt(ret, cnt, 1);
        return ret;
    }

    /// <summary>
    /// Tag that identifies this object's binary block.
    /// </summary>
    public BinDataType GetBinDataType() { return BinDataType.OPERAND_LABEL_MANAGER; }

    /// <summary>
    /// Reads one block starting at index and moves index past it only on success. On any failure it
    /// returns null and leaves index unchanged. The result is a new manager with all operands
    /// enumerated, the stored language set, and each stored label applied without raising
    /// OpLabelChanged.
    /// </summary>
    public static OperandLabelManager NewFromBin(List<byte> binData, ref int index) {
        // Five bytes is the minimum header: the language byte plus the count read by GetInt at
        // index+1.
        if ((binData == null) || (index < 0) || (binData.Count < (index + 5)))
            return null;

        var dbLang = (Language)binData[index];
        if ((dbLang != Language.Japanese) && (dbLang != Language.English)) {
            return null;
        }

        int cnt;
        if (!UTILS.Utils.GetInt(binData, out cnt, index + 1)) return null;
        // Bounds the count before the loop by treating each record as at least four bytes, so with
        // 25 bytes from index the count may be at most 6. A negative count is rejected.
        if ((cnt < 0) || (cnt > ((binData.Count - index) / 4))) return null;

        var ret = new OperandLabelManager();
        if (ret == null) return null;
        // The language is set before the labels are applied. It affects only the default-label
        // text.
        ret.SetLanguageOfDefaultLabels(dbLang);

        // Records start right after the 5-byte header, and each reader advances pos.
        int pos = index + 5;
        for (int i = 0; i < cnt; ++i) {
            var op = PLC_Operand.NewFromBin(binData, ref pos);
            if (op == null) return null;
            string commentName;
            if (!UTILS.Utils.GetString(binData, out commentName, ref pos))
                return null;
            // ToBin never writes an empty label, so finding one here marks the data as invalid.
            if (string.IsNullOrEmpty(commentName)) return null;
            // SetOpLabel(PLC_Operand) normalizes the operand and fails if it is not an enumerated
            // address, which rejects the whole block. Passing false suppresses the change event
            // while loading.
            if (!ret.SetOpLabel(op, commentName, false)) return null;
        }
        // This line is reached only when every record parsed, so the caller's index never points
        // into a half-read block.
        index = pos;
        return ret;
    }

    /// <summary>
    /// Parses a buffer that holds exactly one block starting at offset 0.
    /// </summary>
    public static OperandLabelManager NewFromBin(List<byte> binData) {
        if ((binData == null) || (binData.Count < 1))
            return null;

        int pos = 0;
        var ret = NewFromBin(binData, ref pos);
        if (ret == null) return null;
        if (pos != binData.Count) return null; // データ全体に余剰がある
        return ret;
    }

    /// <summary>
    /// A null operand yields "". The operand is looked up as given, with no normalization, unlike
    /// SetOpLabel(PLC_Operand).
    /// </summary>
    public string GetOpLabel(PLC_Operand op) {
        if (op == null) return "";
        return GetOpLabel(op.Type_, op.Value_);
    }

    /// <summary>
    /// Checks in order: a non-empty user label, then the default label in defaultOperandLabelsLang,
    /// then "". For example, M1200 with no user label gives its default text in the current
    /// language; once a user label is set, that label wins; setting it back to "" restores the
    /// default.
    /// </summary>
    public string GetOpLabel(PLC_Operand.OpType opt, int value) {
        lock (operandLabels_padlock_) {
            // A type at or past OPTYPE_LIMIT gives "" without touching either dictionary.
            if (opt >= PLC_Operand.OpType.OPTYPE_LIMIT) return "";
            var opr = new PLC_Operand(opt, value);
            string comment;
            // An empty stored label counts as unset, so the lookup falls through to the default
            // table.
            if (operandLabels_.TryGetValue(opr, out comment) && !string.IsNullOrEmpty(comment))
                return comment;
            UTILS.EnJpText jcomment;
            if (defaultOperandLabels_.TryGetValue(opr, out jcomment))
                return jcomment.GetText(defaultOperandLabelsLang);
            return "";
        }
    }

    /// <summary>
    /// Returns "" for a null operand but null when the operand has no default, so callers must
    /// handle both results.
    /// </summary>
    public string GetDefaultOperandLabel(PLC_Operand op) {
        if (op == null) return "";
        return GetDefaultOperandLabel(op.Type_, op.Value_);
    }

    /// <summary>
    /// Reads only the built-in table and ignores user labels. A null result means there is no
    /// default, or the type is at or past OPTYPE_LIMIT. The lock is taken because the language
    /// field is shared.
    /// </summary>
    public string GetDefaultOperandLabel(PLC_Operand.OpType opt, int value) {
        lock (operandLabels_padlock_) {
            if (opt >= PLC_Operand.OpType.OPTYPE_LIMIT) return null;
            var opr = new PLC_Operand(opt, value);
            UTILS.EnJpText jcomment;
            if (defaultOperandLabels_.TryGetValue(opr, out jcomment))
                return jcomment.GetText(defaultOperandLabelsLang);
            return null;
        }
    }

    /// <summary>
    /// Stores the label under the form returned by GetNormalizedOperand(false). op must not be
    /// null, because it is dereferenced before SetOpLabel_ checks for null.
    /// </summary>
    public bool SetOpLabel(PLC_Operand op, string newLabel, bool doNotify = true) {
        return SetOpLabel_(op.GetNormalizedOperand(false), newLabel, doNotify);
    }

    /// <summary>
    /// Builds the key directly from type and value, with no normalization.
    /// </summary>
    public bool SetOpLabel(PLC_Operand.OpType opt, int value,
                                string newLabel, bool doNotify = true) {
        return SetOpLabel_(new PLC_Operand(opt, value), newLabel, doNotify);
    }

    /// <summary>
    /// Replaces the value only for a key that already exists. It returns false for null or for an
    /// operand outside the enumerated set, so labels cannot add keys. An empty newLabel is accepted
    /// and clears the user label.
    /// </summary>
    protected bool SetOpLabel_(PLC_Operand op, string newLabel, bool doNotify) {
        if (op == null) return false;
        lock (operandLabels_padlock_) {
            if (!operandLabels_.ContainsKey(op)) return false;
            operandLabels_[op] = newLabel;
            // The event is raised while the lock is still held, so handlers run on the calling
            // thread before SetOpLabel returns. A handler on that thread can call back into the
            // manager because the lock is re-entrant.
            if (doNotify) NotifyOpLabelChanged(op, newLabel);
            return true;
        }
    }

    /// <summary>
    /// Generates the full operand dictionary only when it is missing or empty. A populated
    /// dictionary is kept as it is.
    /// </summary>
    private void generateOpLabelList() {
        lock (operandLabels_padlock_) {
            if ((operandLabels_ == null) || (operandLabels_.Count < 1)) {
                operandLabels_ = GenerateOperandDictionary<string>("");
            }
        }
    }

    /// <summary>
    /// Returns the internal dictionary itself, not a copy. Changes made through it bypass the lock,
    /// the key-set check and OpLabelChanged.
    /// </summary>
    public Dictionary<PLC_Operand, string> GetOpLabels() { return operandLabels_; }

    /// <summary>
    /// Clear empties the dictionary, which makes generateOpLabelList rebuild it with every operand
    /// mapped to "". No OpLabelChanged events are raised for the cleared labels.
    /// </summary>
    public void resetOpLabels() {
        lock (operandLabels_padlock_) {
            operandLabels_.Clear();
            generateOpLabelList();
        }
    }

    /// <summary>
    /// Only switches which default text is returned. User labels are untouched and no event is
    /// raised.
    /// </summary>
    public void SetLanguageOfDefaultLabels(Language lang) {
        lock (operandLabels_padlock_) {defaultOperandLabelsLang = lang;}
    }

} // class }}

} // namespace ElnoNex }}
