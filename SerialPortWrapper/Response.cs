/*
 * Holds the raw bytes of a reply. Text decodes them as ASCII on first use and caches the string,
 * giving an empty string when the bytes are null.
 */
using System.Text;

namespace SerialPortWrapper {
    public sealed class Response {
        private string _text;

        public Response(byte[] binary) {
            Binary = binary;
        }

        public byte[] Binary { get; }

        public string Text {
            get { return _text ?? (_text = CreateText(Binary)); }
        }

        static string CreateText(byte[] binary) {
            if (binary == null)
                return string.Empty;

            return Encoding.ASCII.GetString(binary);
        }
    }
}
