using System;
using System.Text;
using priveRia.Utils;

namespace priveRia.HardwareDriver
{
    /// <summary>
    /// Keeps frame data in three forms: hex string, byte array and bit string. Setting
    /// HexStringData refreshes the other two.
    /// </summary>
    public class TALRETORMessage
    {
        private string hexStringData;

        //Transport layer: if sending, data is the VL+ Data. If receiving VL+DATA
        //Network: if sending ID (transport layer)will be added to DATA (receiver net layoer). If receiving, fist byte of DATA is the ID
        //APP: APP layer is on higher layer
        public uint id;
        public ushort dlc;
        public byte[] data;
        public TALRETORMessageType type;
        public ulong timestamp;
        public string frameType;
        public int channel;
        public string tempData;
        public string binaryData;
        public string binaryID;

        public string HexStringData //exclusively used by dotnet programmer
        {
            get => hexStringData;
            set
            {
                hexStringData = value;
                OnHexStringDataChanged(value);
            }
        }


        //default constructor
        public TALRETORMessage()
        {
            id = 0;
            dlc = 8;
            // The data array is always 8 bytes, and dlc defaults to 8.
            data = new byte[8];
            timestamp = 0;
            type = TALRETORMessageType.TALRETOR_MESSAGE_EXTENDED;
            frameType = "";

            tempData = "";
            binaryData = "";
            binaryID = "";
        }

        //Updates the hexString data, binary along with the byte array.
        private void OnHexStringDataChanged(string stringData)
        {

            //(for uds config) can config error if  data length less than 8
            if (stringData != null)
            {

                // Short input is zero-padded to 8 bytes, so "026702" becomes "0267020000000000".
                // Only dlc bytes are read, and null leaves data and binaryData unchanged.
                stringData = stringData.PadRight(16, '0');

                //update byte array with string;
                for (int i = 0; i < dlc; i++)
                {
                    data[i] = Convert.ToByte(stringData.Substring(i * 2, 2), 16);
                }


                StringBuilder hex = new StringBuilder(64);
                for (int i = 0; i < dlc; i++)
                {
                    hex.Append(Convert.ToString(data[i], 2).PadLeft(8, '0'));
                }

                binaryData = hex.ToString();
            }
        }

        //NOTE: do not use simelly 'obj as OCANmesage'.
        public bool EqualsFlash(object obj)
        {
            // The argument must be an TALRETORMessage. Compares dlc and id, then the argument's length
            // byte plus that many data bytes, at most dlc bytes: "026702" checks 3 bytes.
            TALRETORMessage obj2 = obj as TALRETORMessage;
            if (obj2.dlc != dlc)
                return false;
            else if (obj2.id != id)
                return false;

            for (var i = 0; i < Math.Min(obj2.data[0] + 1, obj2.dlc); i++)
            {
                if (obj2.data[i] != data[i])
                    return false;
            }
            return true;
        }

        //NOTE: do not use simelly 'obj as OCANmesage'.
        public override bool Equals(object obj)
        {
            TALRETORMessage obj2 = obj as TALRETORMessage;
            if (obj2.dlc != dlc)
                return false;
            else if (obj2.id != id)
                return false;

            for (var i = 0; i < obj2.dlc; i++)
            {
                if (obj2.data[i] != data[i])
                    return false;
            }
            return true;
        }

        //Used to check specific data.
        public bool Equals(object obj, byte startIndex, byte endIndex)
        {
            // The end index is exclusive: (0, 3) checks bytes 0, 1 and 2.
            TALRETORMessage obj2 = obj as TALRETORMessage;
            if (obj2.dlc != dlc)
                return false;
            else if (obj2.id != id)
                return false;

            for (var i = startIndex; i < endIndex; i++)
            {
                if (obj2.data[i] != data[i])
                    return false;
            }
            return true;
        }



        public override int GetHashCode()
        {
            return HashCode.Combine(id, dlc);
        }

        /// <summary>
        /// Writes all 8 bytes in uppercase regardless of dlc. It sets the fields directly, without
        /// going through the HexStringData setter.
        /// </summary>
        public override string ToString()
        {
            //updates byte array when tostring is called.
            StringBuilder hex = new StringBuilder(data.Length * 2);
            foreach (byte b in data)
                hex.AppendFormat("{0:X2}", b);

            hexStringData = hex.ToString(); //hex with padding, data.dlc is not appropruette
            binaryData = Convert.ToString(Convert.ToInt64(hexStringData, 16), 2).PadLeft(hexStringData.Length * 4, '0');

            return hexStringData;
        }

    }
}
