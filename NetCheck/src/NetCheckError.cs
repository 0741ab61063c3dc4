namespace NetCheck
{
    /// <summary>
    /// One message for the network check's report.
    /// </summary>
    public class NetCheckError
    {
        public NetCheckError(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }

        public override string ToString()
        {
            return Message;
        }
    }
}
