namespace MODBUS {
    /// <summary>MODBUS helpers used by the smartPLC frames (DFA, DFQ): only the CRC.</summary>
    public static class MB {

        /// <summary>CRC-16/MODBUS (poly 0xA001 reflected, init 0xFFFF) of arr[0..length). Sent low byte first,
        /// so the CRC over a whole frame including its CRC is 0.</summary>
        public static ushort CRC16(byte[] arr, int length) {
            // A null array yields the initial value 0xFFFF, the same as an empty array.
            ushort crc = 0xFFFF;
            if (arr == null) {
                return crc;
            }
            // A negative length or one past the end means the whole array, so the loop never reads
            // beyond arr.
            if (length < 0 || length > arr.Length) {
                length = arr.Length;
            }
            for (int i = 0; i < length; i++) {
                crc ^= arr[i];
                for (int b = 0; b < 8; b++) {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }
    }
}
