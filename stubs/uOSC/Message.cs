// Replacement for the uOSC Unity package (not available): the received-message type the project reads.
namespace uOSC
{
    public class Message
    {
        public string address;
        public object[] values;

        public Message(string address, params object[] values)
        {
            this.address = address;
            this.values = values ?? new object[0];
        }

        public override string ToString() => address + " [" + string.Join(", ", values) + "]";
    }
}
