/*
 * Holds eight values for one custom function: a name, type, bit length, register number, bit
 * offset, value range and customer ID. All of them are fixed by the constructor, because the
 * setters are private.
 */
namespace AlviZo.Nodes
{
    public class CustomFunctionInfo
    {
        /// <summary>
        /// Copies each argument unchanged and checks nothing, so a minVal above maxVal or a null
        /// name is stored as given.
        /// </summary>
        public CustomFunctionInfo(
          string name,
          ushort type,
          ushort bitLen,
          ushort regNumber,
          ushort bitOffset,
          ushort minVal,
          ushort maxVal,
          ushort customerID)
        {
            this.Name = name;
            this.Type = type;
            this.BitLen = bitLen;
            this.RegNumber = regNumber;
            this.BitOffset = bitOffset;
            this.MinVal = minVal;
            this.MaxVal = maxVal;
            this.CustomerID = customerID;
        }

        public string Name { get; private set; }

        public ushort Type { get; private set; }

        public ushort BitLen { get; private set; }

        public ushort RegNumber { get; private set; }

        public ushort BitOffset { get; private set; }

        public ushort MinVal { get; private set; }

        public ushort MaxVal { get; private set; }

        public ushort CustomerID { get; private set; }
    }
}
