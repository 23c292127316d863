/*
 * Holds the framing, size, serial-line and retry limits of the data-frame protocol, along with
 * small immutable types that carry one exchange through it. A request (DFQ) is wrapped in
 * DFRequestToSend together with a response callback and a tag. When a response (DFA) comes back,
 * DFCPair.New matches it to its request and rejects mismatches. RequestGroup sends a set of
 * requests together to one device through DeviceManager and collects the matched pairs from that
 * device under a lock. It calls its finished callback once the number of collected pairs reaches
 * the number of requests sent, and RequestForNewDataValue pairs a writable operand with a value to
 * write.
 */
using UTILS;
using System.Collections.Generic;
using System;
using System.IO.Ports;
using System.Linq;

namespace ElnoNex
{
    public sealed class DataFrameCommunicationInfo
    {
        /// <summary>
        /// The two start bytes as one 16-bit value: its low byte is DFSB0 (0xFF) and its high byte
        /// is DFSB1 (0x99).
        /// </summary>
        public const int DFC_START = 0x99FF;
        public const byte DFSB0    = 0xFF;
        public const byte DFSB1    = 0x99;

        public const int DFQ_MIN_LENGTH_IN_BYTES = 6;
        public const int DFQ_MAX_LENGTH_IN_BYTES = 255;
        /// <summary>
        /// Request payload limit: 255 - 6 = 249 bytes. The file-name, FC5, FC6 and FC7 limits below
        /// are all derived from it.
        /// </summary>
        public const int DFQ_MAX_REQ_DATA_LENGTH_IN_BYTES = DFQ_MAX_LENGTH_IN_BYTES - DFQ_MIN_LENGTH_IN_BYTES;
        /// <summary>
        /// Evaluates to 255 / 2 + 2 = 129 with integer division.
        /// </summary>
        public const int DFQ_MAX_LENGTH_IN_UI16 = DFQ_MAX_LENGTH_IN_BYTES / 2 + 2;
        /// <summary>
        /// 249 - 5 - 2 = 242 bytes.
        /// </summary>
        public const int DFQ_FILE_NAME_MAX = DFQ_MAX_REQ_DATA_LENGTH_IN_BYTES - 5 - 2;


        public const int DFA_MIN_LENGTH_IN_BYTES = 8;
        public const int DFA_MAX_LENGTH_IN_BYTES = 512;
        /// <summary>
        /// Response limits follow the same pattern: 512 - 8 = 504 data bytes, 258 UI16 words, a
        /// byte count of at most 508, 504 data bytes after that, and a data offset of 6.
        /// </summary>
        public const int DFA_MAX_DATA_LENGTH_IN_BYTES = DFA_MAX_LENGTH_IN_BYTES - DFA_MIN_LENGTH_IN_BYTES;
        public const int DFA_MAX_LENGTH_IN_UI16 = DFA_MAX_LENGTH_IN_BYTES / 2 + 2;
        public const int DFA_BC_MAX = DFA_MAX_LENGTH_IN_BYTES - 4;
        public const int DFA_DATA_LENGTH_MAX = DFA_BC_MAX - 4;
        public const int DFA_DATA_START_OFFSET = DFA_MIN_LENGTH_IN_BYTES - 2;

        public const int DFC_DATA_BITS = 8;
        public const int DFC_START_BITS = 1;
        public const StopBits DFC_STOP_BITS = StopBits.One;

        public const Parity DFC_PARITY = Parity.Even;
        /// <summary>
        /// With StopBits.One the conditional yields 1 + 1, so the value is 8 + 1 + 2 = 11. With
        /// StopBits.None or OnePointFive it would be 9.
        /// </summary>
        public const int DFC_BITS_PER_1DATA_BYTE = (DFC_DATA_BITS + DFC_START_BITS + ((DFC_STOP_BITS == StopBits.None || DFC_STOP_BITS == StopBits.OnePointFive)? 0: 1 + 1));

        public const int DFC_BAUDRATE = 921600;
        public const int DFC_BAUDRATE_CB_LPC54606 = 500000; // don't change!
        public const int DFC_TIMEOUT_MS = 100;
        public const int DFC_FILE_MANAGER_CMD_TIMEOUT_MS = 1000;
        public const int DFC_MAX_REPEATS = 61;
        public const int DFC_MAX_CONTINUOUS_RECEIVE_ERRORS = 21;
        public const int DFC_MAX_TX_REPEATS = 3;

        /// <summary>
        /// 255 + 2 = 257 bytes.
        /// </summary>
        public const int DFC_RX_BUFFER_SIZE = DFQ_MAX_LENGTH_IN_BYTES + 2;

        // FC5
        public const int DFQ_FC5_MAX_RANGES = DFQ_MAX_REQ_DATA_LENGTH_IN_BYTES / (2 * 2);
        /// <summary>
        /// FC5 allows 504 / 4 = 126 returned values, next to 249 / 4 = 62 request ranges above.
        /// </summary>
        public const int DFA_FC5_MAX_RET_VALUES = DFA_MAX_DATA_LENGTH_IN_BYTES / 4;

        // FC6
        public const int DFQ_FC6_MAX_RANGES = DFQ_MAX_REQ_DATA_LENGTH_IN_BYTES / (3 * 2);
        /// <summary>
        /// FC6 allows 504 / 2 = 252 returned values, next to 249 / 6 = 41 request ranges. FC7 below
        /// allows 249 / 2 = 124 values.
        /// </summary>
        public const int DFA_FC6_MAX_RET_VALUES = DFA_MAX_DATA_LENGTH_IN_BYTES / 2;

        // FC7
        public const int DFQ_FC7_MAX_VALUES = DFQ_MAX_REQ_DATA_LENGTH_IN_BYTES / 2;

    }
    /// <summary>
    /// An immutable match of a request with its response. The constructor is private, so instances
    /// come only from New, which enforces the matching rules.
    /// </summary>
    public class DFCPair
    {
        /// <summary>
        /// Request, wherefrom the response was made
        /// </summary>
        public DFQ Request { get; }
        /// <summary>
        /// Response.
        /// </summary>
        public DFA Response { get; }
        /// <summary>
        /// Tag of the request.
        /// </summary>
        public Object Tag { get; }

        DFCPair(DFQ dfq, DFA dfa, Object tag)
        {
            Request = dfq;
            Response = dfa;
            Tag = tag;
        }

        public static DFCPair New(DFQ dfq, DFA dfa, Object tag)
        {
            if (dfq == null || dfa == null)
                return null;
            // A response must carry the same function code as its request.
            if (dfq.FunctionCode != dfa.FunctionCode)
                return null;
            // A byte count that does not fit the function code and requested value count is still
            // accepted when the response is exactly the 8-byte minimum and its error code is not
            // OK. Any other mismatch yields null.
            if (DFA.IsNotValidBC(dfa.FunctionCode, dfa.ByteCount, dfq.NumOfReqValues))
            {
                if (dfa.ByteCount != DataFrameCommunicationInfo.DFA_MIN_LENGTH_IN_BYTES ||
                    dfa.ErrorCode == PLCErrorCode.OK)
                    return null;
            }

            return new DFCPair(dfq, dfa, tag);
        }
    }
    public class RequestForNewDataValue
    {
        /// <summary>
        /// Operand to be changed
        /// </summary>
        public PLC_Operand Operand { get; }
        /// <summary>
        /// wanted data value after request-response loop
        /// </summary>
        public int RequestedValue { get; }

        RequestForNewDataValue(PLC_Operand oper, int reqValue)
        {
            Operand = oper;
            RequestedValue = reqValue;
        }

        /// <summary>
        /// Returns null for a null operand, a Y-type operand, or one not valid for writing. Because
        /// &amp;&amp; binds tighter than ||, the 0..65535 check applies only to operands that are
        /// not long. Example: 70000 is rejected for a non-long operand and accepted for a long one.
        /// </summary>
        public static RequestForNewDataValue New(PLC_Operand op, int reqDataValue)
        {
            if (op == null ||
                op.Type_ == PLC_Operand.OpType.Y ||
                !op.IsValidForWrite() ||
                !op.IsLong_ &&
                Utils.IsNotInInterval(reqDataValue, 0, 65535))
                return null;

            return new RequestForNewDataValue(op, reqDataValue);
        }

        public override string ToString()
        {
            // Shows the operand (or "null"), the value in decimal, then its HEX and CHAR
            // formatting.
            return $"{ Operand?.ToStringEvenInvalid(false) ?? "null"} <- {RequestedValue} ({ PLC_Operand.GetFromatedValueString(null, RequestedValue, ViewFormat.HEX, false, null)},  { PLC_Operand.GetFromatedValueString(null, RequestedValue, ViewFormat.CHAR, false, null)})";
        }
    }
    /// <summary>
    /// A queue entry made of a request, the callback to run when its response arrives, and an
    /// optional tag. New refuses a null request.
    /// </summary>
    public class DFRequestToSend
    {
        /// <summary>
        /// Request, or Repeated Request. Request for Response.
        /// </summary>
        public DFQ DFRequest { get; }
        /// <summary>
        /// Callback after response. to continue Comunikation
        /// </summary>
        public DFCResponseCallback Callback { get; }

        public Object Tag { get; }

        DFRequestToSend(DFQ dfq, DFCResponseCallback callback, Object tag = null)
        {
            DFRequest = dfq;
            Callback = callback;
            Tag = tag;
        }

        public static DFRequestToSend New(DFQ dfq, DFCResponseCallback callback, Object tag = null)
        {
            if (dfq == null)
                return null;

            return new DFRequestToSend(dfq, callback, tag);
        }

        public string GetTxString()
        {
            if (DFRequest.TxBuffer == null || DFRequest.TxBuffer.Length < 1)
                return "NO Tx!";

            // Prints only the first ByteCount bytes of the transmit buffer, as space-separated
            // hex.
            return "Tx = { " + Utils.ToHex(DFRequest.TxBuffer, -1, ' ', 1, (int)DFRequest.ByteCount) + "}";
        }

        /// <summary>
        /// Two entries match when they use the same callback and equal requests; delegate equality
        /// compares target and method. The tag is ignored here.
        /// </summary>
        public bool Equals(DFRequestToSend rs)
        {
            if (rs == null || rs.Callback != this.Callback)
                return false;

            return this.DFRequest.Equals(rs.DFRequest);
        }
        public bool EqualsIncludingTag(DFRequestToSend rs)
        {
            // The tag is compared by reference.
            if (rs == null || rs.Callback != this.Callback || rs.Tag != this.Tag )
                return false;

            return this.DFRequest.Equals(rs.DFRequest);
        }
    }
    public class RequestGroup
    {
        /// <summary>
        /// Number of DFQs in Group, 
        /// if NumberOfRequest < 1
        /// no requests are generated.
        /// </summary>
        public int NumberOfRequest { get; }

        public bool IsAllDataReceived
        {
            get
            {
                return results_ != null && results_.Count == NumberOfRequest;
            }
        }
        public bool IsSomeDataReceived
        {
            get
            {
                return results_ != null && results_.Count > 0;
            }
        }
        /// <summary>
        /// Set when a response comes from a device other than the one the group was enqueued on.
        /// Such a response is not added to the results.
        /// </summary>
        public bool IsErrorDataFromDifferentDevice { get; private set; }

        public IReadOnlyList<DFCPair> ReceivedDataList
        {
            get
            {
                // AsReadOnly returns a wrapper over the live list, not a copy, so later responses
                // appear in it.
                lock (padlock_)
                    return results_.AsReadOnly();
            }
        }




        RequestGroupFinished rgfCallback_;
        List<DFCPair> results_;



        /// <summary>
        /// callback delegate (call after DFAs are received)
        /// </summary>
        /// <param name="rg"></param>
        public delegate void RequestGroupFinished(RequestGroup rg);

        protected IDeviceDataReadOnly device_;



        /// <summary>
        /// Builds one DFRequestToSend per DFQ, each calling back into Respose_Received with this
        /// group as its tag. A null set gives NumberOfRequest -1, an empty one gives 0, and a null
        /// callback also stops here. In all three cases nothing is sent and results_ stays null.
        /// </summary>
        public RequestGroup(HashSet<DFQ> dmgSet, RequestGroupFinished rgfCallback)
        {
            rgfCallback_ = rgfCallback;
            NumberOfRequest = dmgSet?.Count ?? -1;
            if (NumberOfRequest < 1 ||
                rgfCallback == null)
                return;
            List<DFRequestToSend> reqs = new List<DFRequestToSend>(NumberOfRequest + 1);
            foreach (DFQ dfq in dmgSet)
            {
                DFRequestToSend drts = DFRequestToSend.New(dfq, new DFCResponseCallback(Respose_Received), this);
                if(drts != null)
                    reqs.Add(drts);
            }

            // NumberOfRequest is lowered to the number of entries actually built, so completion is
            // counted against what was sent.
            if (NumberOfRequest != reqs.Count)
            {
                NumberOfRequest = reqs.Count;
                if (NumberOfRequest < 1)
                    return;
            }

            results_ = new List<DFCPair>(NumberOfRequest + 1);
            // The returned device is kept so that each response can be checked against it.
            device_ = DeviceManager.EnqueueRequestsForDevice(reqs);
        }

        readonly object padlock_ = new object();
        private void Respose_Received(IDeviceDataReadOnly dd, DFCPair dfcPair)
        {
            if (dfcPair != null)
            {
                // Responses may arrive concurrently. The lock keeps additions to results_ and the
                // device flag consistent.
                lock (padlock_)
                {
                    if (dd == null || dd != device_)
                        IsErrorDataFromDifferentDevice = true;
                    else
                        results_.Add(dfcPair);
                }
            }

            // A null pair adds nothing but still triggers the completion check. Example: with 3
            // requests, the finished callback runs once the third matching pair has been added.
            if (NumberOfRequest <= results_.Count)
                rgfCallback_?.Invoke(this);
        }
    }
}
