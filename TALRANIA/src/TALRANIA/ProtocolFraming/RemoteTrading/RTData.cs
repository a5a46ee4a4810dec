using System.Collections.Generic;

namespace TALRANIA.ProtocolFraming.RemoteTrading
{
    /// <summary>
    /// One message: its kind code and its string fields, in the fixed order of its class.
    /// Each request and reply class is a typed view that names the fields of one kind.
    /// </summary>
    public class RTData
    {
        public RTData() : this("")
        {
        }

        public RTData(RTData data)
        {
            Kind = data.Kind;
            Fields = new List<string>(data.Fields);
        }

        protected RTData(string kind)
        {
            Kind = kind;
            Fields = new List<string>();
        }

        /// <summary>
        /// A view of kind <paramref name="kind"/> over a copy of the fields of <paramref name="data"/>.
        /// </summary>
        protected RTData(RTData data, string kind) : this(data)
        {
            Kind = kind;
        }

        public string Kind { get; set; }

        public List<string> Fields { get; }

        /// <summary>
        /// The field at <paramref name="index"/>; a field the frame did not carry reads as "".
        /// </summary>
        protected string Get(int index)
        {
            return index < Fields.Count ? Fields[index] : "";
        }

        protected void Set(int index, string value)
        {
            while (Fields.Count <= index)
                Fields.Add("");
            Fields[index] = value ?? "";
        }
    }
}
