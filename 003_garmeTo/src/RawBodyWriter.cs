using System.ServiceModel.Channels;
using System.Xml;

namespace garmeTo {

    public class RawBodyWriter : BodyWriter {
        private byte[] content;

        /// <summary>
        /// false declares the body unbuffered.
        /// </summary>
        public RawBodyWriter(byte[] content) : base(false) {
            this.content = content;
        }

        protected override void OnWriteBodyContents(XmlDictionaryWriter writer) {
            writer.WriteStartElement("Binary");
            // Writes the bytes as base64 text. content must not be null.
            writer.WriteBase64(content, 0, content.Length); // <--- This base64 encodes it for you and dumps it into the buffer
            writer.WriteEndElement();
        }
    }
}
